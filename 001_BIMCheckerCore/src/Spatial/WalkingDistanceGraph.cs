/*
 * Enumerations for segment intersection outcomes, crossing classification and the coverage-judging
 * policy.
 */
namespace BIMChecker.Core.Spatial
{
    public enum SegmentRelation { None, Cross, TouchAtFirstEnd, AtSecondEnd, Collinear }

    public enum CrossingKind { Cross, Touch, BarrierEnd, Collinear }

    public enum CoveragePolicy { PlanarRadius, PlanarRadiusLineOfSight, WalkingDistance }
}
