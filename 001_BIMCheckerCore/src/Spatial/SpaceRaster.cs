/*
 * Builds a uniform grid over the bounding box of a space's first boundary ring. Each cell is
 * judged by its center point: it is in the region if the center lies inside the space, and
 * walkable if, in addition, the center lies outside every obstacle polygon. Build validates the
 * coordinates, enforces the cell limit, fills both arrays in row-major order, and the constructor
 * counts them. The instance then converts between points, indices and cell centers, and answers
 * nearest-cell and near-segment queries that look only at Walkable.
 */
using System;
using System.Collections.Generic;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 공간을 덮는 균일 격자(raster). 각 셀의 중심이 공간 내부이고 장애물 외부이면
    /// 보행 가능 셀이다.
    /// </summary>
    public sealed class SpaceRaster
    {
        public string Key { get; }
        public SpaceGeometry Space { get; }
        public double Resolution { get; }
        public double MinX { get; }
        public double MinY { get; }
        public int Cols { get; }
        public int Rows { get; }
        /// <summary>
        /// Both arrays have length Cols*Rows in row-major order. Build only marks a cell walkable
        /// if it is also in the region.
        /// </summary>
        public bool[] InRegion { get; }
        public bool[] Walkable { get; }
        public int InRegionCount { get; }
        public int WalkableCount { get; }
        /// <summary>
        /// This is the polygon area from the boundary, not InRegionCount*CellArea, so the two can
        /// be compared.
        /// </summary>
        public double ExactArea { get; }
        public double CellArea { get { return Resolution * Resolution; } }
        public int CellCount { get { return Cols * Rows; } }

        private SpaceRaster(SpaceGeometry space, double res, double minX, double minY,
            int cols, int rows, bool[] inRegion, bool[] walkable, double area)
        {
            Space = space;
            Key = space.Key;
            Resolution = res;
            MinX = minX;
            MinY = minY;
            Cols = cols;
            Rows = rows;
            InRegion = inRegion;
            Walkable = walkable;
            ExactArea = area;
            int inR = 0, walk = 0;
            for (int i = 0; i < inRegion.Length; i++)
            {
                if (inRegion[i]) inR++;
                if (walkable[i]) walk++;
            }
            InRegionCount = inR;
            WalkableCount = walk;
        }

        /// <summary>
        /// For example, with Cols 10, col 3 and row 2 give index 23, and ColOf(23) = 3, RowOf(23) =
        /// 2.
        /// </summary>
        public int Index(int col, int row) { return row * Cols + col; }
        public int ColOf(int index) { return index % Cols; }
        public int RowOf(int index) { return index / Cols; }
        public double CenterX(int col) { return MinX + (col + 0.5) * Resolution; }
        public double CenterY(int row) { return MinY + (row + 0.5) * Resolution; }
        public Pt Center(int index) { return SpatialGeometry.P(CenterX(ColOf(index)), CenterY(RowOf(index))); }

        /// <summary>점이 속한 셀(격자 밖이면 false).</summary>
        public bool TryCell(double x, double y, out int col, out int row)
        {
            // Flooring makes points left of or below the origin give negative indices and a false
            // result. For example, with MinX 0 and Resolution 0.5, x = 1.2 falls in col 2.
            col = (int)Math.Floor((x - MinX) / Resolution);
            row = (int)Math.Floor((y - MinY) / Resolution);
            return col >= 0 && row >= 0 && col < Cols && row < Rows;
        }

        /// <summary>점에서 가장 가까운 보행 가능 셀 인덱스(없으면 -1, maxDist 이내만).</summary>
        public int NearestWalkable(double x, double y, double maxDist)
        {
            int c0 = (int)Math.Floor((x - MinX) / Resolution);
            int r0 = (int)Math.Floor((y - MinY) / Resolution);
            // The search square has one extra ring of cells so that no center within maxDist is
            // missed. Cells outside the grid are skipped by the loops.
            int radius = (int)Math.Ceiling(maxDist / Resolution) + 1;
            int best = -1;
            double bestD = double.MaxValue;
            for (int r = r0 - radius; r <= r0 + radius; r++)
            {
                if (r < 0 || r >= Rows) continue;
                for (int c = c0 - radius; c <= c0 + radius; c++)
                {
                    if (c < 0 || c >= Cols) continue;
                    int idx = Index(c, r);
                    if (!Walkable[idx]) continue;
                    double d = SpatialGeometry.Dist(x, y, CenterX(c), CenterY(r));
                    // Distance is measured to cell centers and must be within maxDist. The strict
                    // comparison keeps the first of equal candidates in row-then-column order.
                    if (d <= maxDist && d < bestD)
                    {
                        bestD = d;
                        best = idx;
                    }
                }
            }
            return best;
        }

        /// <summary>선분 주변 maxDist 안의 보행 가능 셀 인덱스(래스터화).</summary>
        public List<int> CellsNearSegment(Pt a, Pt b, double maxDist)
        {
            var res = new List<int>();
            double minX = Math.Min(a.X, b.X) - maxDist;
            double maxX = Math.Max(a.X, b.X) + maxDist;
            double minY = Math.Min(a.Y, b.Y) - maxDist;
            double maxY = Math.Max(a.Y, b.Y) + maxDist;
            // The segment's bounding box is widened by maxDist and clamped to the grid. Each
            // candidate center is then tested against the true distance to the segment.
            int c0 = Math.Max(0, (int)Math.Floor((minX - MinX) / Resolution));
            int c1 = Math.Min(Cols - 1, (int)Math.Floor((maxX - MinX) / Resolution));
            int r0 = Math.Max(0, (int)Math.Floor((minY - MinY) / Resolution));
            int r1 = Math.Min(Rows - 1, (int)Math.Floor((maxY - MinY) / Resolution));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    int idx = Index(c, r);
                    if (!Walkable[idx]) continue;
                    double wx = CenterX(c), wy = CenterY(r);
                    double d = SpatialGeometry.DistToSegment(wx, wy, a.X, a.Y, b.X, b.Y, out _, out _);
                    if (d <= maxDist) res.Add(idx);
                }
            return res;
        }

        /// <summary>
        /// 경계로 격자를 만든다. 셀 수가 한도를 넘으면 <b>예외</b>(축소한 것처럼 결과를 내지 않는다).
        /// </summary>
        public static SpaceRaster Build(SpaceGeometry space, double resolution,
                                        IList<List<Pt>> obstaclePolys = null, int maxCells = 0)
        {
            // Invalid arguments return null, while bad coordinates below throw. Callers must
            // handle both.
            if (space == null || !space.HasPolygon || resolution <= 0 || double.IsNaN(resolution) || double.IsInfinity(resolution)) return null;
            // 비정상 좌표 정책: 공간 경계/장애물의 NaN·Infinity 는 입력 계약 위반이므로 예외로 즉시 드러낸다.
            foreach (var p in space.Boundary)
                if (!SpatialGeometry.AllFinite(p))
                    throw new SpatialInputException($"공간 {space.Key} 경계에 비정상 좌표(NaN/Infinity)가 있습니다.");
            double minX, minY, maxX, maxY;
            // Only the first ring sets the grid extent, but PointInRegion below tests centers
            // against the whole boundary.
            SpatialGeometry.Bounds(space.Boundary[0], out minX, out minY, out maxX, out maxY);
            double w = maxX - minX, h = maxY - minY;
            if (w <= 0 || h <= 0) return null;
            // The epsilon stops floating-point rounding from adding a column. For example, a width
            // of 1.1 at resolution 0.1 can divide to just above 11 and would otherwise round up to
            // 12.
            double cols = Math.Ceiling(w / resolution - 1e-9);
            double rows = Math.Ceiling(h / resolution - 1e-9);
            // The limit is checked in double before casting to int. A maxCells of 0 or less
            // disables the check.
            if (maxCells > 0 && cols * rows > maxCells)
                throw new SpatialLimitException(
                    $"공간 {space.Key} 격자 셀 수 {cols * rows:0} 이(가) 한도 {maxCells} 를 넘습니다(해상도 {resolution:0.###}m). 해상도를 낮추거나 한도를 올려야 합니다.");
            int nCols = Math.Max(1, (int)cols);
            int nRows = Math.Max(1, (int)rows);

            var inRegion = new bool[nCols * nRows];
            var walkable = new bool[nCols * nRows];

            var obs = new List<List<Pt>>();
            var bounds = new List<double[]>();
            if (obstaclePolys != null)
                foreach (var op in obstaclePolys)
                {
                    // Null or degenerate obstacle polygons are skipped. The finiteness check only
                    // applies to polygons with at least three points.
                    if (op == null || op.Count < 3) continue;
                    if (!SpatialGeometry.AllFinite(op))
                        throw new SpatialInputException("장애물 폴리곤에 비정상 좌표(NaN/Infinity)가 있습니다.");
                    double ox, oy, ox2, oy2;
                    SpatialGeometry.Bounds(op, out ox, out oy, out ox2, out oy2);
                    // Obstacles whose bounding box misses the grid's box are dropped before the
                    // per-cell loop.
                    if (ox2 < minX || ox > maxX || oy2 < minY || oy > maxY) continue;
                    obs.Add(op);
                    bounds.Add(new[] { ox, oy, ox2, oy2 });
                }

            for (int r = 0; r < nRows; r++)
            {
                double wy = minY + (r + 0.5) * resolution;
                for (int c = 0; c < nCols; c++)
                {
                    double wx = minX + (c + 0.5) * resolution;
                    int idx = r * nCols + c;
                    // Cells whose center falls outside the region stay false in both arrays.
                    if (!SpatialGeometry.PointInRegion(wx, wy, space.Boundary)) continue;
                    inRegion[idx] = true;
                    bool blocked = false;
                    for (int i = 0; i < obs.Count && !blocked; i++)
                    {
                        var b = bounds[i];
                        // The bounding-box test is a cheap filter before the full point-in-polygon
                        // test.
                        if (wx < b[0] || wx > b[2] || wy < b[1] || wy > b[3]) continue;
                        if (SpatialGeometry.PointInPolygon(wx, wy, obs[i])) blocked = true;
                    }
                    walkable[idx] = !blocked;
                }
            }

            double exactArea = SpatialGeometry.RegionArea(space.Boundary);
            return new SpaceRaster(space, resolution, minX, minY, nCols, nRows, inRegion, walkable, exactArea);
        }
    }
}
