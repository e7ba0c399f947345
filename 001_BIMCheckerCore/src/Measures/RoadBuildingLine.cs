/*
 * Measures how far a building footprint reaches past a road building line. The line runs parallel
 * to the segment from DatumStart to DatumEnd, offset toward the site by the distance
 * CornerBuildingLine.RequiredRoadOffset returns, and SiteSidePoint decides which side is the site.
 * Resolve reads the road data from ProjectQuantities and builds the footprint with
 * BuildingFootprint.Build. It then calls the polygon overload, which clips the polygons along the
 * datum segment and passes the remaining vertices to the point overload for the signed
 * measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    /// <summary>
    /// Any entry in Issues makes the offset null, and with it the whole encroachment.
    /// </summary>
    public sealed class RoadBuildingLineData
    {
        public double? RequiredWidth { get; set; }
        public bool? OppositeSideFixed { get; set; }
        public Pt DatumStart { get; set; } = new Pt();
        public Pt DatumEnd { get; set; } = new Pt();
        public Pt SiteSidePoint { get; set; } = new Pt();
        public List<string> SourceKeys { get; set; } = new List<string>();
        public List<string> Issues { get; set; } = new List<string>();
    }

    public static class RoadBuildingLine
    {
        public const string MeasureId = "site.road_building_line_encroachment";
        public const string CalculatorId = "site_road_building_line";
        public const string DeficientRoadFlag = "site.road_below_required_width";

        /// <summary>
        /// Encroachment in metres, where a positive number reaches beyond the
        /// specified road building line. The site-side point fixes the sign; no
        /// absolute coordinate is required but a valid signed datum is mandatory.
        /// </summary>
        public static double? Encroachment(
            RoadBuildingLineData data, IEnumerable<Pt> vertices)
        {
            // The offset exists only when there are no issues and a required width is given.
            double? offset = data.Issues.Count == 0 && data.RequiredWidth != null
                ? CornerBuildingLine.RequiredRoadOffset(
                    data.RequiredWidth.Value, data.OppositeSideFixed)
                : (double?)null;
            var pts = vertices.ToList();
            if (offset == null || pts.Count == 0 ||
                pts.Any(p => !Valid(p)) || !Valid(data.DatumStart) ||
                !Valid(data.DatumEnd) || !Valid(data.SiteSidePoint)) return null;
            double dx = data.DatumEnd.X - data.DatumStart.X;
            double dy = data.DatumEnd.Y - data.DatumStart.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A datum whose two ends coincide has no direction, so no side or distance can be
            // defined.
            if (!UnitConverter.IsFinite(length) || length < 1e-8) return null;
            // Gives the perpendicular distance to the datum line, positive to the left of the
            // start-to-end direction. With a datum from (0,0) to (10,0), the point (3,2) gives
            // (10·2 − 0·3)/10 = 2.
            Func<Pt, double> signedDistance = p =>
                (dx * (p.Y - data.DatumStart.Y) - dy * (p.X - data.DatumStart.X)) / length;
            double side = signedDistance(data.SiteSidePoint);
            // A site point lying on the datum line cannot choose a side.
            if (!UnitConverter.IsFinite(side) || Math.Abs(side) < 1e-8) return null;
            // Distances are turned so that positive points into the site, and the closest vertex
            // decides the result. With an offset of 4, a vertex 3 m inside the site gives 1 m. A
            // vertex 6 m inside gives −2, which is clamped to 0. A vertex on the road side counts
            // as a negative distance and raises the result.
            double raw = offset.Value - pts.Min(p =>
                signedDistance(p) * Math.Sign(side));
            return UnitConverter.IsFinite(raw) ? Math.Max(0, raw) : (double?)null;
        }

        /// <summary>Layer-neutral measure for non-degenerate floor/building polygons.</summary>
        public static double? Encroachment(
            RoadBuildingLineData data, IEnumerable<List<Pt>> polygons)
        {
            if (!Valid(data.DatumStart) || !Valid(data.DatumEnd)) return null;
            double dx = data.DatumEnd.X - data.DatumStart.X;
            double dy = data.DatumEnd.Y - data.DatumStart.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (!UnitConverter.IsFinite(length) || length < 1e-8) return null;
            // The unit vector along the datum gives the normals for the two perpendicular clipping
            // lines.
            double ux = dx / length, uy = dy / length;
            var clipped = new List<Pt>();
            bool any = false;
            foreach (List<Pt> p in polygons)
            {
                // A single polygon with fewer than three points or a non-finite point rejects the
                // whole measure, not just that polygon.
                if (p.Count < 3 || p.Any(q => !Valid(q))) return null;
                any = true;
                // The two clips use opposite normals along the datum, through DatumStart and
                // through DatumEnd, so only the part of each polygon beside the segment is
                // measured.
                List<Pt> part = BuildingFootprint.ClipHalfPlane(
                    p, ux, uy, -(ux * data.DatumStart.X + uy * data.DatumStart.Y));
                if (part.Count > 0) part = BuildingFootprint.ClipHalfPlane(
                    part, -ux, -uy,
                    ux * data.DatumEnd.X + uy * data.DatumEnd.Y);
                clipped.AddRange(part);
            }
            // An empty polygon sequence is treated as missing input, not as zero.
            if (!any) return null;
            if (clipped.Count == 0)
            {
                // A genuine checker-owned zero, not a missing input. Reuse the
                // signed-debt convention only when the road datum is still valid.
                double? empty = Encroachment(data, new[] { data.SiteSidePoint });
                return empty != null ? 0 : (double?)null;
            }
            double? raw = Encroachment(data, clipped);
            // Results below a micrometre are reported as exactly 0, absorbing rounding left over
            // from the clipping.
            return raw != null && raw.Value < 1e-6 ? 0 : raw;
        }

        /// <summary>
        /// Z is ignored because every calculation here works in plan.
        /// </summary>
        internal static bool Valid(Pt p)
        {
            return p != null && UnitConverter.IsFinite(p.X) && UnitConverter.IsFinite(p.Y);
        }

        /// <summary>
        /// The result starts as a Missing measurement that already has its unit and calculator
        /// fields, and it is filled in only as each input is found.
        /// </summary>
        public static Measurement Resolve(MeasureRequest request, EvaluationContext context)
        {
            Measurement m = Measurement.Missing(request.MeasureId, "project",
                "RoadBuildingLineInputsMissing");
            m.Unit = "m";
            m.CalculatorId = CalculatorId;
            m.CalculatorVersion = "1.0";
            m.Source = MeasurementSource.Geometry;
            m.SnapshotId = context.Model.SnapshotId;
            RoadBuildingLineData data = context.Model.ProjectQuantities?.RoadBuildingLine;
            if (data == null) return m;
            m.Evidence = new JObject { ["road"] = JObject.FromObject(data) };
            string reason;
            BuildingFootprint footprint = BuildingFootprint.Build(context.Model, out reason);
            if (footprint == null)
            {
                // A missing footprint keeps the default inputs-missing reason; any other footprint
                // failure replaces it.
                if (reason != "BuildingFootprintGeometryMissing")
                    m.Reasons = new List<string> { reason };
                return m;
            }
            m.Value = Encroachment(data, footprint.Polygons);
            if (m.Value == null)
            {
                // The road data's own issues are kept ahead of the generic reason so the cause
                // stays visible.
                m.Reasons = new List<string>(data.Issues) { "RoadBuildingLineInputsInvalidOrMissing" };
                return m;
            }
            m.Quality = MeasurementQuality.Estimated;
            m.SourceElementKeys = data.SourceKeys.Concat(footprint.SourceKeys).Distinct().ToList();
            m.Reasons = new List<string> { "FloorProjectionOnlyLegalRoadDatumUnreviewed" };
            m.Evidence["footprint"] = footprint.Evidence;
            // RequiredWidth cannot be null here, because a non-null Value required it in
            // Encroachment.
            m.Evidence["offset_m"] = CornerBuildingLine.RequiredRoadOffset(
                data.RequiredWidth.Value, data.OppositeSideFixed);
            // Records which road datum the offset was measured from, according to the
            // opposite-side flag.
            m.Evidence["datum"] = data.OppositeSideFixed == true
                ? "opposite_road_boundary" : "road_centre";
            return m;
        }
    }
}
