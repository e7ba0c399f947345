/*
 * Holds the outcome of a room finish height analysis: a measurement, its evidence object and a
 * failure text, all set only from within the assembly.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    public sealed class RoomFinishHeightAnalysis
    {
        public Measurement Measurement { get; internal set; }
        public JObject Evidence { get; internal set; } = new JObject();
        public string Failure { get; internal set; }
    }
}
