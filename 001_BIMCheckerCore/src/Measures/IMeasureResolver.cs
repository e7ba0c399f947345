using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;


namespace BIMChecker.Core.Measures
{
    public interface IMeasureResolver
    {
        /// <summary>
        /// Returns a Measurement whose Quality tells the caller whether the value can be judged.
        /// </summary>
        Measurement Resolve(MeasureRequest request, EvaluationContext ctx);
    }

    /// <summary>
    /// ReadinessSummary treats only Validated and Estimated as an extracted measurement. Missing
    /// and Conflicting do not count toward the extraction rate.
    /// </summary>
    public enum MeasurementQuality
    {
        Validated,          // value + correct unit + known source + in-range
        Estimated,          // computed fallback (e.g. Area × height OR first percentage numeric)
        Missing,            // could not acquire
        Conflicting         // multiple candidates disagree (e.g. several hWall values)
    }

    /// <summary>
    /// Records where a value came from. This is independent of its Quality, so a Geometry value may
    /// still be only Estimated.
    /// </summary>
    public enum MeasurementSource
    {
        BuiltIn,            // fire rating via PDT.FireRating, built-in door/window keys
        SharedParameter,    // FireResistance (custom) via key fallback
        MappedParameter,    // user key mapping
        Geometry,           // computed wall thickness()
        Relation,           // adjacent space area / envelope lookup
        UserConfirmed,      // mock / user input via --input-values
        /// <summary>
        /// Placed last, this is the value for an absent source.
        /// </summary>
        None
    }

    /// <summary>Kind helps pick the right converter on a raw value.</summary>
    public enum ModelParameterKind
    {
        /// <summary>
        /// Each kind selects the converter applied to the raw parameter value.
        /// </summary>
        YesNo,
        Length,
        Integer,
        Text,
        Number,
        HeatTransferCoefficient,
        Area
    }

    /// <summary>
    /// What this element is, according to an UNCERTIFIED GKS guidance preset.
    /// A window or a curtain wall is a panel of transparent material (KS F ISO 52022-1
    /// 3.1.9 Defn); the two names are related by nothing in the classification hierarchy
    /// (ISO 12006-2:2022 Table A.1) or in the model's own identity keys, so this is
    /// rule-pack data, never a key guess inside the tool.
    /// </summary>
    public enum GlassPaneKind { Unknown, Float, Tempered, HeatStrengthened }
}
