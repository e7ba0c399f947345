/*
 * Builds a throwaway copy of an open Revit project and checks that shared-parameter values reach
 * the extractor and the mapped-measure resolver with the expected qualities and reason codes. It
 * copies the project file, points the application at a fresh definition file, binds door
 * parameters inside one transaction and sets known values on the first door instance. Then it
 * builds a rule package and mapping profile in memory, extracts the model and resolves several
 * measures, throwing on the first mismatch. The application's shared-parameter setting is restored
 * and the copy is closed unsaved whether or not a check fails.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using System;
using System.IO;
using System.Linq;

namespace BIMChecker.Revit.Mapping;

// Isolated pilot-only real-binding fixture. It writes a project-external test
// shared-parameter file, narrowly restores the Application setting, never saves,
// and closes the copied model without saving.
internal static class PilotParameterIdentityFixture
{
    /// <summary>
    /// Runs every check in order and returns a summary object; any failed check throws instead, and
    /// the JSON evidence file is written only when all checks pass.
    /// </summary>
    public static object Verify(Document source, ProjectContext context, string folder)
    {
        // The "N" format gives 32 hex digits with no hyphens, so the run id is safe in file names
        // and is also reused in the package id and in non-exact parameter names.
        var id = Guid.NewGuid().ToString("N");
        var doc = default(Document);
        string project = Path.Combine(folder, "TEST-ONLY-parameter-" + id + ".rvt");
        string definition = Path.Combine(folder, "TEST-ONLY-parameters-" + id + ".txt");
        string output = Path.ChangeExtension(project, ".json");
        // Overwrite is false, so a name clash throws rather than replacing a file; the source
        // document must have a file path on disk.
        File.Copy(source.PathName, project, false);
        File.WriteAllText(definition,
            "# Revit shared parameter file for isolated software tests\r\n" +
            "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n" +
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
        doc = source.Application.OpenDocumentFile(project);
        // The current setting is captured before it is changed so the finally block can put it
        // back.
        string restore = source.Application.SharedParametersFilename;
        try {
            source.Application.SharedParametersFilename = definition;
            var file = source.Application.OpenSharedParameterFile() ?? throw new InvalidOperationException("Test definition file could not be opened");
            var group = file.Groups.Create("TEST ONLY");
            // Creates one shared definition from the run's group and binds it to the Doors
            // category, as a type binding when type is true and an instance binding otherwise.
            void Bind(Guid guid, string name, ForgeTypeId spec, bool type, bool exactName = false) {
                // Unless exactName is set, the run id is appended so each test definition name is
                // unique to this run.
                using (var options = new ExternalDefinitionCreationOptions(exactName ? name : name + " " + id, spec) { GUID = guid }) {
                    var created = group.Definitions.Create(options);
                    var categories = source.Application.Create.NewCategorySet();
                    categories.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Doors));
                    Binding binding = type
                        ? source.Application.Create.NewTypeBinding(categories)
                        : source.Application.Create.NewInstanceBinding(categories);
                    // Insert reports rejection by returning false rather than throwing, so the
                    // result is checked explicitly.
                    if (!doc.ParameterBindings.Insert(created, binding, GroupTypeId.Data)) {
                        throw new InvalidOperationException("Test parameter binding rejected");
                    }
                }
            }
            var instanceGuid = Guid.NewGuid();
            var typeGuid = Guid.NewGuid();
            var unitGuid = Guid.NewGuid();
            var emptyGuid = Guid.NewGuid();
            var widthGuid = Guid.NewGuid();
            var intrusionGuid = Guid.NewGuid();
            var entranceGuid = Guid.NewGuid();
            var automaticGuid = Guid.NewGuid();
            // Throws if the copy has no door instance, and Cast assumes every such element is a
            // FamilyInstance.
            var door = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType().Cast<FamilyInstance>().First();
            using (var tx = new Transaction(doc, "TEST ONLY parameter identity bindings")) {
                tx.Start();
                Bind(instanceGuid, "TEST ONLY 유효폭", SpecTypeId.Length, false, false); Bind(typeGuid, "TEST ONLY Width", SpecTypeId.Length, true, false);
                Bind(unitGuid, "TEST ONLY Area", SpecTypeId.Area, false, false); Bind(emptyGuid, "TEST ONLY Empty", SpecTypeId.String.Text, false, false);
                Bind(widthGuid, "BIMChecker_DoorFrameClearWidth", SpecTypeId.Length, true, true); Bind(intrusionGuid, "BIMChecker_DoorOpenPositionTotalIntrusion", SpecTypeId.Length, true, true);
                Bind(entranceGuid, "BIMChecker_IsAccessibleMainEntrance", SpecTypeId.Boolean.YesNo, false, true);
                Bind(automaticGuid, "BIMChecker_IsAutomaticDoor", SpecTypeId.Boolean.YesNo, true, true);
                // The GUID lookups below return null for a parameter that is not bound, and
                // calling Set on that null would throw.
                doc.Regenerate();
                // Values are stored in Revit internal units, so 1 m is stored as about 3.28084 ft;
                // the instance value (1 m) and the type value (2 m) deliberately differ under one
                // measure.
                door.get_Parameter(instanceGuid).Set(UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters));
                door.Symbol.get_Parameter(typeGuid).Set(UnitUtils.ConvertToInternalUnits(2, UnitTypeId.Meters));
                door.get_Parameter(unitGuid).Set(UnitUtils.ConvertToInternalUnits(3, UnitTypeId.SquareMeters));
                door.Symbol.get_Parameter(widthGuid).Set(UnitUtils.ConvertToInternalUnits(0.8, UnitTypeId.Meters));
                door.Symbol.get_Parameter(intrusionGuid).Set(UnitUtils.ConvertToInternalUnits(0.05, UnitTypeId.Meters));
                // YesNo parameters take integers: 1 marks the entrance flag as yes and 0 marks the
                // automatic flag as no.
                door.get_Parameter(entranceGuid).Set(1);
                door.Symbol.get_Parameter(automaticGuid).Set(0);
                if (tx.Commit() != TransactionStatus.Committed) {
                    throw new InvalidOperationException("Parameter fixture did not commit");
                }
            }
            var package = new RulePackage { PackageId = "TEST-ONLY-identity-" + id };
            var profile = new MappingProfile { Name = "TEST ONLY identity" };
            // Adds a measure definition only the first time a measure id appears, but always adds
            // a map, so one measure can carry several parameter maps. Non-text measures get "m" as
            // their canonical unit.
            void Map(string measure, Guid guid, string owner, string valueKind) {
                if (!package.Measures.Any(m => m.MeasureId == measure)) {
                    package.Measures.Add(new MeasureDefinition {
                        MeasureId = measure, Status = "verified", TargetCategory = "Doors",
                        ValueType = valueKind, CanonicalUnit = valueKind == "text" ? "text" : "m"
                    });
                }
                profile.Maps.Add(new MeasureMap {
                    MeasureId = measure, RevitCategory = "Doors",
                    SharedParamGuid = guid.ToString(), ApplyTo = owner, ValueKind = valueKind
                });
            }
            Map("test.identity.length", instanceGuid, "instance", "length");
            // A second map for the same measure, this time on the type parameter, sets up the
            // value conflict checked below.
            Map("test.identity.length", typeGuid, "type", "length");
            // The unit measure is declared as a length but its parameter is an Area spec, so a
            // unit mismatch is expected.
            Map("test.identity.unit", unitGuid, "instance", "length");
            // No value is ever set on the text parameter, so this measure is expected to resolve
            // as empty.
            Map("test.identity.empty", emptyGuid, "instance", "text");
            var model = RevitExtractor.Extract(doc, context.PhaseName, profile);
            var subject = model.Doors.Single(d => d.Key.UniqueId == door.UniqueId);
            var entrance = subject.ConditionFacts?.SingleOrDefault(m => m.MeasureId == "door.accessible_main_entrance");
            var automatic = subject.ConditionFacts?.SingleOrDefault(m => m.MeasureId == "door.automatic");
            // A missing fact makes the comparison with 1 or 0 true, so a null entrance or
            // automatic result also throws instead of reaching the quality test.
            if (entrance?.Value != 1 || automatic?.Value != 0 ||
                entrance.Quality != MeasurementQuality.Validated || automatic.Quality != MeasurementQuality.Validated) {
                throw new InvalidOperationException("Typed instance/type YesNo applicability extraction failed");
            }
            var declaredWidth = subject.Dimensions.Single(m => m.MeasureId == "door.clear_width");
            if (declaredWidth.CalculatorId != "Door.FrameAndIntrusion.Reference" ||
                declaredWidth.Quality != MeasurementQuality.Estimated ||
                Math.Abs((declaredWidth.Value ?? -1) - 0.75) > 1e-8) {
                throw new InvalidOperationException("Declared frame/intrusion door width arithmetic failed");
            }
            // Each call builds a new resolver against the same extracted model, package and
            // profile.
            Measurement Resolve(string measure) => new MappedMeasureResolver(null).Resolve(
                new MeasureRequest { MeasureId = measure, Subject = subject },
                new EvaluationContext { Model = model, Project = context, Package = package, Profile = profile });
            var conflicting = Resolve("test.identity.length");
            var unit = Resolve("test.identity.unit");
            var empty = Resolve("test.identity.empty");
            // Expected results: instance 1 m against type 2 m gives a conflict, the area parameter
            // gives a unit mismatch, and the unset text gives an empty value.
            if (conflicting.Quality != MeasurementQuality.Conflicting || !conflicting.Reasons.Contains("ValueConflict") ||
                !unit.Reasons.Contains("UnitMismatch") || !empty.Reasons.Contains("EmptyValue")) {
                throw new InvalidOperationException("Parameter conflict/unit/empty result mismatch");
            }
            // Once the type map is removed, only the instance GUID remains, so the same measure
            // should now validate to exactly 1 m and report that GUID as its identity.
            profile.Maps.RemoveAll(m => m.SharedParamGuid == typeGuid.ToString());
            var exact = Resolve("test.identity.length");
            if (exact.Quality != MeasurementQuality.Validated || exact.ParameterIdentity != instanceGuid.ToString() ||
                Math.Abs((exact.Value ?? -1) - 1) > 1e-9) {
                throw new InvalidOperationException("Explicit instance GUID failed");
            }
            // The evidence file sits beside the copied project with the same name and a .json
            // extension.
            File.WriteAllText(output, Newtonsoft.Json.JsonConvert.SerializeObject(new { valid = true, door = subject, exact, conflict = conflicting, unit, empty, declaredWidth, entrance, automatic }, Newtonsoft.Json.Formatting.Indented));
        }
        finally {
            // The nested finally still closes the copy without saving even if restoring the
            // setting throws.
            try { source.Application.SharedParametersFilename = restore; }
            finally { doc.Close(false); }
        }
        // Checked again after cleanup, so a restore that did not take effect is reported instead
        // of silently ignored.
        if (source.Application.SharedParametersFilename != restore) {
            throw new InvalidOperationException("Shared definition setting was not restored");
        }
        return new { valid=true, output, parameters=true, conflict=true, unit=true, empty=true, width=0.75, entranceAndAutomatic=true, restored=true };
    }
}
