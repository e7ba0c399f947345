/*
 * Result of comparing an actual grade against a required one, with evidence text.
 */
namespace BIMChecker.Core.Rules;

public sealed class GradeDecision
{
    public bool Compatible { get; set; }
    public string Actual { get; set; } = "";
    public string Required { get; set; } = "";
    public string Evidence { get; set; } = "";
}
