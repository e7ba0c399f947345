/*
 * Holds the grid settings used by coverage and raster building: cell size, refinement, snap
 * tolerances, a cell cap and a resolution floor. EffectiveResolution is the validated cell size
 * that Compute actually uses.
 */
namespace BIMChecker.Core.Spatial
{
    /// <summary>격자화 공통 명세.</summary>
    public sealed class GridSpec
    {
        /// <summary>
        /// Returns a new spec with only Resolution changed and every other setting copied; the
        /// current instance is left untouched.
        /// </summary>
        public GridSpec WithResolution(double resolution)
            => new GridSpec { Resolution = resolution, MaxRefinementResolution = MaxRefinementResolution,
                MaxRefinements = MaxRefinements, BoundaryTolerance = BoundaryTolerance, OpeningSnapTolerance = OpeningSnapTolerance,
                CompartmentSnapTolerance = CompartmentSnapTolerance, MaxCells = MaxCells, MinResolution = MinResolution };
        /// <summary>검증을 통과한 실제 격자 해상도. NaN/무한대/0 이하는 기본 0.3m,
        /// 최소 해상도(유효하지 않으면 0.005m) 미만이면 최소 해상도로 되돌린다.</summary>
        public double EffectiveResolution
        {
            get
            {
                var value = Resolution;
                // For example, a Resolution of -1 gives 0.3 m, and 0.001 with MinResolution 0
                // gives 0.005 m.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) value = 0.3;
                var minimum = MinResolution > 0 && !double.IsNaN(MinResolution) && !double.IsInfinity(MinResolution)
                    ? MinResolution : 0.005;
                return value < minimum ? minimum : value;
            }
        }
        public double Resolution { get; set; } = 0.3;
        public double MaxRefinementResolution { get; set; } = 0.05;
        public int MaxRefinements { get; set; } = 2;
        public double BoundaryTolerance { get; set; } = 1e-3;
        public double OpeningSnapTolerance { get; set; } = 0.3;
        public double CompartmentSnapTolerance { get; set; } = 0.05;
        public int MaxCells { get; set; } = 4_000_000;
        /// <summary>구현한 최소 격자 해상도(m). 이보다 세밀한 요청은 이 값으로 되돌린다.</summary>
        public double MinResolution { get; set; } = 0.005;
    }
}
