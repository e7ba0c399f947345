/*
 * Builds an in-memory package of four synthetic rules, each added together with its measure, plus
 * one mapping profile for two of the measures. The fourth rule and measure are then switched to an
 * existence check. The index-3 edits address the fourth Add call's entries only when the lists
 * start empty. The checksum is computed after all these edits and the profile, so it covers the
 * finished package.
 */
using System;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// Synthetic test-only package. Its text and identifiers are not building-code values and it must never be
    /// used as an operational package.
    /// </summary>
    public static class SyntheticSmokePackage
    {
        public static RulePackage Create()
        {
            // A fixed BuiltAt, rather than the current time, means repeated calls produce the same
            // values.
            var package = new RulePackage { PackageId = "TEST-ONLY-basic-sample2-v1", BuiltAt = new DateTime(2026, 9, 10), Note = "합성 시험 기준 — 실제 법규 아님. 운영 패키지로 사용 금지." };
            // Each rule gets the ">=" operator with the given threshold and a "TEST-" prefix on
            // its id.
            Add("ROOM-AREA", "room.area", "Rooms", "room", "area", "m2", 10);
            Add("DOOR-NOMINAL", "door.nominal_width", "Doors", "element", "length", "m", 1);
            Add("CLEAR-WIDTH-MISSING", "door.clear_width", "Doors", "element", "length", "m", 1);
            Add("DOOR-EXISTS-INCOMPLETE", "test.door.exists", "Doors", "project", "count", "ea", 1);
            package.Rules[3].Level = "B"; package.Rules[3].Operator = "exists"; package.Measures[3].CalculatorId = "element_exists";
            package.Profiles.Add(new MappingProfile { Name = "TEST-ONLY-BuiltIn", Description = package.Note, Maps = { new MeasureMap { MeasureId = "room.area", RevitCategory = "Rooms", ApplyTo = "instance", BuiltInParam = "ROOM_AREA", ValueKind = "area" }, new MeasureMap { MeasureId = "door.nominal_width", RevitCategory = "Doors", ApplyTo = "type", BuiltInParam = "DOOR_WIDTH", ValueKind = "length" } } });
            package.Checksum = package.ComputeChecksum();
            return package;
            // Each call appends one measure and one rule that share the measure id, category,
            // scope and unit. Both are marked verified and reuse the package note as their source
            // text.
            void Add(string id, string measure, string category, string scope, string kind, string unit, double threshold)
            {
                package.Measures.Add(new MeasureDefinition { MeasureId = measure, DisplayName = "[시험 전용] " + measure, Status = "verified", TargetCategory = category, Scope = scope, ValueType = kind, CanonicalUnit = unit, DefinitionSource = package.Note });
                package.Rules.Add(new RuleDefinition { RuleId = "TEST-" + id, Status = "verified", Title = "[임시] " + id, Description = package.Note, SourceType = "test", MeasureId = measure, TargetCategory = category, Scope = scope, Operator = ">=", Threshold = threshold, Unit = unit });
            }
        }
    }
}
