/*
 * Pure limit rules for walking linked documents and sampling candidate elements, written with no
 * Revit types. TraversalPolicy decides which links to include and descend into, and maps host
 * phases to linked phases. CandidateSampleBudget counts placements and the elements taken from
 * each one, and refuses more once the caps are reached.
 */
using System.Collections.Generic;

namespace BIMChecker.Core.Extract
{
    /// <summary>Pure, testable link expansion policy (independent of Revit API types).</summary>
    public static class TraversalPolicy
    {
        public const int MaximumDepth = 16;

        /// <summary>Nested-type links and overlays below the top level are never included.</summary>
        public static bool IncludeLink(int parentDepth, bool overlay, bool nestedType,
            bool primaryOption, bool activeInPhase)
        {
            // Overlays count only at depth 0: at depth 0 with overlay=true the link passes if the
            // other flags allow; at depth 1 it is excluded.
            return !nestedType && primaryOption && activeInPhase && !(parentDepth > 0 && overlay);
        }

        public static bool CanDescend(int parentDepth, bool ancestorAlreadyVisited)
        {
            // Depth 15 may descend, 16 may not; negative depths and revisits are refused.
            return parentDepth >= 0 && parentDepth < MaximumDepth && !ancestorAlreadyVisited;
        }

        public static bool TryMapPhase<TKey, TValue>(IDictionary<TKey, TValue> map,
            TKey hostPhase, out TValue linkedPhase)
        {
            linkedPhase = default(TValue);
            // A null map or missing phase returns false and leaves linkedPhase at its default.
            return map != null && map.TryGetValue(hostPhase, out linkedPhase);
        }
    }

    /// <summary>Generic candidate extraction limits.</summary>
    public sealed class CandidateSampleBudget
    {
        public const int MaximumPlacements = 100;
        public const int MaximumElements = 2000;
        public const int MaximumPerPlacement = 200;
        private int _local;
        public int Placements { get; private set; }
        public int Elements { get; private set; }

        public bool BeginPlacement()
        {
            // Hitting the global element cap also blocks new placements.
            if (Placements >= MaximumPlacements || Elements >= MaximumElements) return false;
            Placements++; _local = 0; return true;
        }

        public bool TakeElement()
        {
            // Fails before the first BeginPlacement. The per-placement count resets at each
            // placement, so with 200 taken here, the next placement can take more until 2000 in
            // total.
            if (_local >= MaximumPerPlacement || Elements >= MaximumElements || Placements == 0)
            {
                return false;
            }
            _local++; Elements++; return true;
        }
    }
}
