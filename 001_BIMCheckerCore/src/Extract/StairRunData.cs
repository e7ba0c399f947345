using System.Collections.Generic;
using Newtonsoft.Json;

namespace BIMChecker.Core.Extract
{
    /// <summary>One stair run. ProjectedPath is the run path projected on the parent
    /// stair base plane; its offset reference is the stair base elevation.</summary>
    public sealed class StairRunData
    {
        public ElementKey Key { get; set; } = new ElementKey();
        public ElementKey ParentStairKey { get; set; } = new ElementKey();
        public double Width { get; set; }
        /// <summary>
        /// The offsets are measured from the parent stair's base elevation, not from a level. For
        /// example, with a base at 3000, a BaseOffset of 1500 means an absolute 4500.
        /// </summary>
        public double BaseOffset { get; set; }
        public double TopOffset { get; set; }
        public string OffsetReference { get; set; } = "stair_base_elevation";
        public string PathKind { get; set; } = "projected_on_stair_base_plane";
        /// <summary>
        /// One list per path polyline, all in the stair base plane.
        /// </summary>
        public List<List<Pt>> ProjectedPath { get; set; } = new List<List<Pt>>();
    }
}
