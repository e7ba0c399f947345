/*
 * Derives a door's reference clear width by subtracting the total leaf and hardware intrusion at
 * the open position from the frame's clear opening. Both inputs are read from the door's own
 * dimensions. It steps aside and returns null when the door already carries a clear width or a
 * conflicting one. In all other cases it returns a measurement that is Conflicting, Missing with a
 * reason, or Estimated with a value.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Measures
{
    public static class DoorClearWidthReference
    {
        public const string MeasureId = "door.clear_width";
        public const string Frame = "door.frame_clear_width";
        public const string Intrusion = "door.open_position_total_intrusion";

        public static Measurement Calculate(DoorInfo door, string snapshot)
        {
            // A clear width the door already holds, whether it has a value or is Conflicting,
            // takes precedence, so no reference value is produced.
            if (door.Dimensions.Any(m => m.MeasureId == MeasureId && (m.Value != null || m.Quality == MeasurementQuality.Conflicting))) return null;
            var frames = door.Dimensions.Where(m => m.MeasureId == Frame).ToList();
            var intrusions = door.Dimensions.Where(m => m.MeasureId == Intrusion).ToList();
            var all = frames.Concat(intrusions).ToList();
            var m = new Measurement { MeasureId = MeasureId, SubjectKey = door.Key.ToString(), Unit = "m",
                SnapshotId = snapshot, Source = MeasurementSource.Relation, Quality = MeasurementQuality.Missing, CalculatorId = "Door.FrameAndIntrusion.Reference", CalculatorVersion = "1.0",
                SourceElementKeys = { door.Key.ToString() },
                Evidence = new JObject
                {
                    ["inputs"] = JArray.FromObject(all), ["family"] = door.FamilyName, ["type"] = door.TypeName,
                    ["missing_inputs"] = new JArray(new[] { Frame, Intrusion }.Where(id => !all.Any(x => x.MeasureId == id && x.Value != null))),
                    ["method"] = "frame clear opening - total leaf/hardware intrusion at declared open position",
                    ["note"] = "문틀 안쪽 폭에서 지정 개방 상태의 문짝·철물 등 총 돌출 폭을 공제한 참고값. 명목 폭·몰딩 폭·문짝 두께는 대체값으로 사용하지 않음."
                }
            };
            // More than one frame or intrusion dimension is treated as a conflict, not as missing
            // data.
            if (all.Any(x => x.Quality == MeasurementQuality.Conflicting) || frames.Count > 1 || intrusions.Count > 1) { m.Quality = MeasurementQuality.Conflicting; m.Reasons.Add("DoorOpeningInputsConflict"); return m; }
            if (frames.Count != 1 || intrusions.Count != 1 || all.Any(x => x.Value == null || x.Quality == MeasurementQuality.Missing)) { m.Reasons.Add("DoorOpeningInputsIncomplete"); return m; }
            // Both inputs must be finite and not negative, in metres and without bounds. The frame
            // must be positive and the intrusion no larger than the frame.
            if (all.Any(x => x.Unit != "m" || x.Value == null || !UnitConverter.IsFinite(x.Value.Value) || x.Value < 0 || x.LowerBound != null || x.UpperBound != null) || frames[0].Value <= 0 || intrusions[0].Value > frames[0].Value)
            { m.Quality = MeasurementQuality.Conflicting; m.Reasons.Add("DoorOpeningInputsInvalid"); return m; }
            // For example, a 0.90 m frame with a 0.05 m intrusion gives 0.85 m.
            m.Value = frames[0].Value - intrusions[0].Value; m.Quality = MeasurementQuality.Estimated; m.Reasons.Add("DoorOpenPositionAndFinishUnconfirmed");
            return m;
        }
    }
}
