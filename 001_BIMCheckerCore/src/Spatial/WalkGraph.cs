/*
 * Builds a walkable graph over a building snapshot and runs shortest-path searches on it. Build
 * turns each walkable space into a grid, with obstacle footprints cut out as holes, and gives
 * every walkable cell a node id. It then appends one node per passable opening and joins it by
 * stored edges to nearby cells. For two-sided doors it also joins the cells facing each other
 * across the opening. Grid-neighbour edges are never stored: Dijkstra derives them from cell row
 * and column, then adds the stored door edges. Callers snap points to nodes with FindNode, run
 * Dijkstra, and read a route back with PathFrom.
 */
using System;
using System.Collections.Generic;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 건물 전체의 보행 가능 그래프.
    ///
    /// 두 종류의 노드가 있다:
    ///   - 셀 노드: 각 Space의 통행 가능 격자 셀 하나당 하나.
    ///   - 문 노드: passable Opening당 하나. 두 Space를 잇는 연결점이다.
    ///
    /// 같은 문을 사이에 둔 두 격자의 셀은 그 문을 건너는 간선으로만 이어진다.
    /// 경로 비용은 실제 격자 간격(resolution)으로 계산한다.
    /// </summary>
    public sealed class WalkGraph
    {
        public const double GridOverestimateRatio = 0.028;

        /// <summary>
        /// Cell spacing used both for rasterising and as the unit cost of a grid step; Build sets
        /// it once, from the override if given, otherwise from spec.EffectiveResolution.
        /// </summary>
        public double Resolution { get; private set; }
        /// <summary>
        /// Counts cell nodes and door nodes alike, because every node of either kind gets exactly
        /// one entry in _nodeRaster.
        /// </summary>
        public int NodeCount => _nodeRaster.Count;
        public IReadOnlyList<SpaceRaster> Rasters => _rasters;
        public IReadOnlyList<DoorNode> Doors => _doors;

        // ---------- 노드/격자 ----------
        private readonly List<SpaceRaster> _rasters = new List<SpaceRaster>();
        /// <summary>
        /// Maps a space key to its raster index; Build skips later spaces with an already used key,
        /// so the first one wins.
        /// </summary>
        private readonly Dictionary<string, int> _rasterIndex = new Dictionary<string, int>();

        /// <summary>raster index -> (cell index -> node) . 이동 불가 셀은 -1.</summary>
        private readonly List<int[]> _cellNode = new List<int[]>();
        /// <summary>node -> raster index, -1이면 문 노드.</summary>
        private readonly List<int> _nodeRaster = new List<int>();
        /// <summary>node -> cell index(셀 노드) 또는 문 번호(문 노드).</summary>
        private readonly List<int> _nodeCell = new List<int>();
        /// <summary>
        /// Door index stored in _nodeCell for door nodes, so a door node id maps back to its
        /// DoorNode through this list.
        /// </summary>
        private readonly List<DoorNode> _doors = new List<DoorNode>();
        /// <summary>격자 이웃 외의 추가 간선(문 연결).</summary>
        private readonly Dictionary<int, List<KeyValuePair<int, double>>> _extraEdges =
            new Dictionary<int, List<KeyValuePair<int, double>>>();

        /// <summary>From/To 공간이 빠졌거나 격자가 없어 연결하지 못한 문 키.</summary>
        public List<string> UnknownDoorKeys { get; } = new List<string>();
        /// <summary>From/To는 있으나 어느 격자에도 닿지 않아 연결하지 못한 문 키.</summary>
        public List<string> UnlinkedDoorKeys { get; } = new List<string>();
        /// <summary>실제로 연결된 문 키.</summary>
        public List<string> LinkedDoorKeys { get; } = new List<string>();
        /// <summary>
        /// Filled by Build: per-space rasterisation failures come first, then summaries of
        /// cross-level doors, uncertain obstacles, unknown doors and unlinked doors.
        /// </summary>
        public List<string> Diagnostics { get; } = new List<string>();
        /// <summary>소속·높이가 불확실해 보수적으로 포함한 장애물 키(진단용).</summary>
        public List<string> UncertainObstacleKeys { get; } = new List<string>();
        /// <summary>
        /// Relevance is judged per space, so an obstacle listed here may still be a hole in another
        /// space's grid.
        /// </summary>
        public List<string> ExcludedObstacleKeys { get; } = new List<string>();

        /// <summary>레벨이 다른 두 공간을 잇는 문. 평면 보행으로는 연결을 알 수 없어 그래프에 넣지 않는다(추측으로 잇지 않는다).</summary>
        public List<string> CrossLevelDoorKeys { get; } = new List<string>();

        /// <summary>
        /// Private, so a graph can only be made through Build.
        /// </summary>
        private WalkGraph() { }

        // =====================================================================

        public static WalkGraph Build(SpatialSnapshot snapshot, GridSpec spec,
            IEnumerable<string> spaceKeys = null, double? resolution = null)
        {
            spec = spec ?? new GridSpec();
            var g = new WalkGraph { Resolution = resolution ?? spec.EffectiveResolution };
            // A null snapshot yields an empty graph that still carries its Resolution.
            if (snapshot == null) return g;

            // Null means every walkable space is rasterised; otherwise only the listed keys are.
            var keys = spaceKeys == null ? null : new HashSet<string>(spaceKeys);
            // Footprints with fewer than three points can't enclose an area, so they are dropped
            // once here rather than per space.
            var obs = new List<ObstacleGeometry>();
            if (snapshot.Obstacles != null)
                foreach (var o in snapshot.Obstacles)
                    if (o?.Footprint != null && o.Footprint.Count >= 3) obs.Add(o);

            if (snapshot.Spaces != null)
                foreach (var s in snapshot.Spaces)
                {
                    if (s == null || !s.IsWalkable || !s.HasPolygon) continue;
                    if (keys != null && !keys.Contains(s.Key)) continue;
                    if (g._rasterIndex.ContainsKey(s.Key)) continue;

                    var holes = new List<List<Pt>>();
                    foreach (var o in obs)
                    {
                        // Unknown relevance still adds the footprint as a hole, blocking cells
                        // rather than risking a path through a possible obstacle.
                        var rel = VerticalScope.Obstacle(s, o, out var why);
                        if (rel == Relevance.Excluded) { if (!g.ExcludedObstacleKeys.Contains(o.Key)) g.ExcludedObstacleKeys.Add(o.Key); continue; }
                        if (rel == Relevance.Unknown && !g.UncertainObstacleKeys.Contains(o.Key)) g.UncertainObstacleKeys.Add(o.Key);
                        holes.Add(o.Footprint);
                    }
                    var raster = SpaceRaster.Build(s, g.Resolution, holes, spec.MaxCells);
                    // A space with no walkable cells gets no raster index, so doors naming it
                    // later find no cells on that side.
                    if (raster == null || raster.WalkableCount == 0) { g.Diagnostics.Add($"격자화 실패(통행 셀 없음): {s.Key}"); continue; }

                    int ri = g._rasters.Count;
                    g._rasters.Add(raster);
                    g._rasterIndex[s.Key] = ri;

                    // Walkable cells get consecutive node ids in cell-index order, with -1 for
                    // blocked cells. Ids continue across spaces, so every cell node comes before
                    // any door node added later.
                    int[] map = new int[raster.CellCount];
                    for (int i = 0; i < map.Length; i++)
                    {
                        if (!raster.Walkable[i]) { map[i] = -1; continue; }
                        map[i] = g._nodeRaster.Count;
                        g._nodeRaster.Add(ri);
                        g._nodeCell.Add(i);
                    }
                    g._cellNode.Add(map);
                }

            // 문 노드
            double snap = Math.Max(g.Resolution, spec.OpeningSnapTolerance);
            // Openings are handled only after every raster exists, so LinkDoor can look up either
            // side. The snap distance computed above is never smaller than one cell width.
            if (snapshot.Openings != null)
                foreach (var op in snapshot.Openings)
                {
                    if (op == null || !op.IsPassable) continue;
                    if (string.IsNullOrEmpty(op.FromSpaceKey) || string.IsNullOrEmpty(op.ToSpaceKey))
                    {
                        // 한쪽만 알려진 출구는 그쪽 격자에만 붙인다. 그 밖에는 연결 불명으로 둔다.
                        bool leftKnown = !string.IsNullOrEmpty(op.FromSpaceKey);
                        // Example: an exit with From "A" and an empty To is linked to A alone; a
                        // non-exit missing a side, or an exit missing both, goes to
                        // UnknownDoorKeys.
                        if ((op.IsExit ?? false) && (leftKnown || !string.IsNullOrEmpty(op.ToSpaceKey)))
                            g.LinkDoor(op, leftKnown ? op.FromSpaceKey : op.ToSpaceKey, null, snap);
                        else g.UnknownDoorKeys.Add(op.Key);
                        continue;
                    }

                    // 레벨이 다른 두 공간을 잇는 문은 평면 거리로 엮지 않는다.
                    if (!string.IsNullOrEmpty(op.FromSpaceKey) && !string.IsNullOrEmpty(op.ToSpaceKey))
                    {
                        // The level test applies only when both spaces are found and both carry a
                        // LevelKey; otherwise the door is linked on plan.
                        var fromSpace = snapshot.FindSpace(op.FromSpaceKey);
                        var toSpace = snapshot.FindSpace(op.ToSpaceKey);
                        if (fromSpace != null && toSpace != null && !string.IsNullOrEmpty(fromSpace.LevelKey) && !string.IsNullOrEmpty(toSpace.LevelKey)
                            && fromSpace.LevelKey != toSpace.LevelKey) { g.CrossLevelDoorKeys.Add(op.Key); continue; }
                    }

                    // Two-sided doors on one level, or with unknown levels, go through the full
                    // case analysis in LinkDoor.
                    g.LinkDoor(op, op.FromSpaceKey, op.ToSpaceKey, snap);
                }

            if (g.CrossLevelDoorKeys.Count > 0)
                g.Diagnostics.Add($"다른 레벨의 공간을 잇는 문 {g.CrossLevelDoorKeys.Count}개는 평면 경로에 쓰지 않았습니다(3차원 연결 불명): {string.Join(", ", g.CrossLevelDoorKeys)}");
            if (g.UncertainObstacleKeys.Count > 0)
                g.Diagnostics.Add($"소속·높이 불명 장애물 {g.UncertainObstacleKeys.Count}개를 보수적으로 포함했습니다: {string.Join(", ", g.UncertainObstacleKeys)}");
            if (g.UnknownDoorKeys.Count > 0)
                g.Diagnostics.Add($"연결 불명 문 {g.UnknownDoorKeys.Count}개(From/To 공간 누락): {string.Join(", ", g.UnknownDoorKeys)}");
            if (g.UnlinkedDoorKeys.Count > 0)
                g.Diagnostics.Add($"격자에 닿지 않아 연결하지 못한 문 {g.UnlinkedDoorKeys.Count}개: {string.Join(", ", g.UnlinkedDoorKeys)}");
            return g;
        }

        // ---------- 문 연결 ----------
        private void LinkDoor(OpeningGeometry op, string keyA, string keyB, double snap)
        {
            // Midpoint of the opening line; the door node sits here and its edges are measured
            // from it.
            var center = SpatialGeometry.P((op.Start.X + op.End.X) * 0.5, (op.Start.Y + op.End.Y) * 0.5);

            // CellsNear returns null for a space without a raster, which makes that side's has
            // flag false.
            var cellsA = CellsNear(keyA, op, snap);
            var cellsB = keyB != null ? CellsNear(keyB, op, snap) : null;
            bool hasA = cellsA != null && cellsA.Count > 0;
            bool hasB = keyB != null && cellsB != null && cellsB.Count > 0;

            // Cases for two-sided doors with at least one side lacking cells. A non-exit whose
            // space has no raster is unknown. Two sides without cells, or a non-exit with one side
            // only, is unlinked. An exit reaching one side is linked to that side alone.
            if (keyB != null && !(hasA && hasB))
            {
                if (!_rasterIndex.ContainsKey(keyA) || !_rasterIndex.ContainsKey(keyB))
                {
                    // 출구는 한쪽 격자만 닿아도 연결한다. 일반 문은 보행 그래프에 끼우지 않는다(추측으로 잇지 않는다).
                    if (!(op.IsExit ?? false)) { UnknownDoorKeys.Add(op.Key); return; }
                }
                if (!hasA && !hasB) { UnlinkedDoorKeys.Add(op.Key); return; }
                if (!(op.IsExit ?? false)) { UnlinkedDoorKeys.Add(op.Key); return; }
            }
            // One-sided exits are linked only if their single space has cells near the opening.
            if (keyB == null && !hasA) { UnlinkedDoorKeys.Add(op.Key); return; }

            // The door node id is appended after all existing nodes; -1 in _nodeRaster marks it as
            // a door, and _nodeCell holds its index in _doors.
            int node = _nodeRaster.Count;
            _nodeRaster.Add(-1);
            _nodeCell.Add(_doors.Count);
            var dn = new DoorNode { Node = node, Opening = op, Center = center };
            _doors.Add(dn);

            // keyA is added first, so SpaceKeyOf reports the From side of a two-sided door, or the
            // single known side of an exit.
            if (hasA)
            {
                dn.SpaceKeys.Add(keyA);
                Connect(dn, keyA, cellsA);
            }
            if (hasB)
            {
                dn.SpaceKeys.Add(keyB);
                Connect(dn, keyB, cellsB);
            }

            // ★ 같은 문을 사이에 둔 두 셀을 잇는다.
            //   개구부를 지나는 간선만 허용해 모서리로는 새지 못하게 한다.
            if (hasA && hasB) CrossConnect(keyA, cellsA, keyB, cellsB, op, snap);

            // Reached only after at least one side was connected.
            LinkedDoorKeys.Add(op.Key);
        }

        private List<int> CellsNear(string spaceKey, OpeningGeometry op, double snap)
        {
            if (!_rasterIndex.TryGetValue(spaceKey, out int ri)) return null;
            return _rasters[ri].CellsNearSegment(op.Start, op.End, snap);
        }

        private void Connect(DoorNode dn, string spaceKey, List<int> cells)
        {
            // A non-empty cell list only comes from CellsNear on an existing raster, so this
            // lookup can't miss.
            int ri = _rasterIndex[spaceKey];
            var raster = _rasters[ri];
            foreach (int ci in cells)
            {
                int node = _cellNode[ri][ci];
                if (node < 0) continue;
                // Edge weight is the straight distance from cell centre to door centre, added in
                // both directions so the door is usable either way.
                double d = SpatialGeometry.Dist(raster.Center(ci), dn.Center);
                AddEdge(node, dn.Node, d);
                AddEdge(dn.Node, node, d);
            }
        }

        private void CrossConnect(string keyA, List<int> cellsA, string keyB, List<int> cellsB,
            OpeningGeometry op, double snap)
        {
            int ra = _rasterIndex[keyA], rb = _rasterIndex[keyB];
            var A = _rasters[ra];
            var B = _rasters[rb];
            // Example: Resolution 0.2 and snap 0.3 give maxGap 0.8, so only cells close to each
            // other across the opening are paired.
            double maxGap = 2.0 * snap + Resolution;
            int made = 0;
            foreach (int ci in cellsA)
            {
                int na = _cellNode[ra][ci];
                if (na < 0) continue;
                var pa = A.Center(ci);
                foreach (int cj in cellsB)
                {
                    int nb = _cellNode[rb][cj];
                    if (nb < 0) continue;
                    var pb = B.Center(cj);
                    double d = SpatialGeometry.Dist(pa, pb);
                    if (d > maxGap) continue;

                    // 두 셀 중심을 잇는 선분이 개구부와 교차하거나, 그 중점이 개구부에서 snap 이내여야 한다.
                    double sx = (pa.X + pb.X) * 0.5, sy = (pa.Y + pb.Y) * 0.5;
                    // Pairs that are close but lie beside the opening rather than across it are
                    // rejected, so they can't link the spaces around a wall end.
                    if (!(SpatialGeometry.SegmentsIntersect(pa.X, pa.Y, pb.X, pb.Y,
                            op.Start.X, op.Start.Y, op.End.X, op.End.Y, out _, out _)
                        || SpatialGeometry.DistToSegment(sx, sy, op.Start.X, op.Start.Y, op.End.X, op.End.Y, out _, out _) <= snap))
                        continue;

                    AddEdge(na, nb, d);
                    AddEdge(nb, na, d);
                    // Stops after 20001 pairs, so a huge grid on both sides can't make the pairing
                    // loop run for a very long time.
                    if (++made > 20000) return; // 극단적 큰 격자 보호
                }
            }
        }

        /// <summary>
        /// Edges live in lists keyed by source node; a node with no door edges has no entry at all.
        /// </summary>
        private void AddEdge(int from, int to, double w)
        {
            if (!_extraEdges.TryGetValue(from, out var list))
            {
                list = new List<KeyValuePair<int, double>>();
                _extraEdges[from] = list;
            }
            list.Add(new KeyValuePair<int, double>(to, w));
        }

        // ---------- 조회 ----------
        public bool HasSpace(string key) => key != null && _rasterIndex.ContainsKey(key);

        public SpaceRaster RasterOf(string key)
        {
            return key != null && _rasterIndex.TryGetValue(key, out int ri) ? _rasters[ri] : null;
        }

        /// <summary>
        /// A lazy iterator over one space's cell nodes; spaceKey must not be null, since
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public IEnumerable<int> CellNodes(string spaceKey)
        {
            if (!_rasterIndex.TryGetValue(spaceKey, out int ri)) yield break;
            var map = _cellNode[ri];
            for (int i = 0; i < map.Length; i++)
                if (map[i] >= 0) yield return map[i];
        }

        /// <summary>Space 안의 특정 셀의 그래프 노드. 이동 불가면 -1.</summary>
        public int NodeOfCell(string spaceKey, int cellIndex)
        {
            if (!_rasterIndex.TryGetValue(spaceKey, out int ri)) return -1;
            var map = _cellNode[ri];
            // Out-of-range indices and blocked cells both return -1.
            return cellIndex >= 0 && cellIndex < map.Length ? map[cellIndex] : -1;
        }

        public bool IsDoorNode(int node) => node >= 0 && node < _nodeRaster.Count && _nodeRaster[node] < 0;

        /// <summary>
        /// _nodeCell holds the door index for door nodes, giving the opening's key.
        /// </summary>
        public string DoorKeyOf(int node) => IsDoorNode(node) ? _doors[_nodeCell[node]].Opening.Key : null;

        /// <summary>이 노드가 속한 대표 공간(셀 노드는 자기 Space, 문 노드는 연결된 첫 Space).</summary>
        public string SpaceKeyOf(int node)
        {
            if (node < 0 || node >= _nodeRaster.Count) return null;
            int ri = _nodeRaster[node];
            if (ri < 0)
            {
                var dn = _doors[_nodeCell[node]];
                return dn.SpaceKeys.Count > 0 ? dn.SpaceKeys[0] : null;
            }
            return _rasters[ri].Key;
        }

        /// <summary>
        /// No range check: node must be a valid id, such as one from FindNode or a Dijkstra result.
        /// </summary>
        public Pt PointOf(int node)
        {
            int ri = _nodeRaster[node];
            return ri < 0 ? _doors[_nodeCell[node]].Center : _rasters[ri].Center(_nodeCell[node]);
        }

        /// <summary>공간 내부 지점을 가장 가까운 통행 셀 노드로 스냅.</summary>
        public int FindNode(string spaceKey, Pt location, double maxDist)
        {
            // With a key, only that space is searched; an unknown key or no walkable cell within
            // maxDist gives -1.
            if (spaceKey != null)
            {
                if (!_rasterIndex.TryGetValue(spaceKey, out int ri)) return -1;
                int ci = _rasters[ri].NearestWalkable(location.X, location.Y, maxDist);
                return ci >= 0 ? _cellNode[ri][ci] : -1;
            }
            // spaceKey가 없으면 지점이 들어 있는 격자에서 찾는다.
            for (int i = 0; i < _rasters.Count; i++)
            {
                // Without a key, rasters are tried in build order, and the first one containing
                // the point and having a cell within maxDist wins, so overlapping spaces resolve
                // to the earlier one.
                if (!SpatialGeometry.PointInRegion(location.X, location.Y, _rasters[i].Space.Boundary)) continue;
                int ci = _rasters[i].NearestWalkable(location.X, location.Y, maxDist);
                if (ci >= 0) return _cellNode[i][ci];
            }
            return -1;
        }

        // ---------- 최단경로 ----------

        /// <summary>Dijkstra. 여러 출발 노드 지원.</summary>
        public double[] Dijkstra(IEnumerable<int> sources, out int[] pred)
        {
            int n = NodeCount;
            var dist = new double[n];
            pred = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = double.PositiveInfinity; pred[i] = -1; }

            var done = new bool[n];
            var heap = new MinHeap();
            foreach (int s in sources)
            {
                // Out-of-range ids are ignored, and a source whose distance is already 0 was
                // seeded before, so duplicates are pushed once.
                if (s < 0 || s >= n || dist[s] <= 0) continue; // 이미 넣은 소스
                dist[s] = 0;
                heap.Push(s, 0);
            }

            while (heap.Count > 0)
            {
                // A node can be pushed several times with falling distances; the done flag keeps
                // only its first, smallest pop.
                int u = heap.Pop(out double du);
                if (done[u]) continue;
                done[u] = true;

                int ri = _nodeRaster[u];
                if (ri >= 0)
                {
                    var raster = _rasters[ri];
                    var map = _cellNode[ri];
                    int c = _nodeCell[u];
                    int col = raster.ColOf(c), r = raster.RowOf(c);
                    // Grid neighbours are generated from row and column across all 16 moves
                    // instead of being stored.
                    for (int k = 0; k < 16; k++)
                    {
                        int nc = col + Dx[k], nr = r + Dy[k];
                        if (nc < 0 || nr < 0 || nc >= raster.Cols || nr >= raster.Rows) continue;
                        int v = map[raster.Index(nc, nr)];
                        if (v < 0 || done[v]) continue;
                        // Unlike the other checks, this one needs the cells between source and
                        // target to be walkable.
                        if (!Passable(raster, col, r, k)) continue;
                        // Example: at Resolution 0.2 a diagonal step costs sqrt(2) times 0.2,
                        // about 0.283, and a knight-like step costs sqrt(5) times 0.2, about
                        // 0.447.
                        double nd = du + Len[k] * Resolution;
                        if (nd < dist[v]) { dist[v] = nd; pred[v] = u; heap.Push(v, nd); }
                    }
                }
                // Stored edges add door links; they are followed for cell nodes and door nodes
                // alike.
                if (_extraEdges.TryGetValue(u, out var edges))
                    foreach (var e in edges)
                    {
                        if (done[e.Key]) continue;
                        double nd = du + e.Value;
                        if (nd < dist[e.Key]) { dist[e.Key] = nd; pred[e.Key] = u; heap.Push(e.Key, nd); }
                    }
            }
            // Unreachable nodes keep PositiveInfinity; sources and unreachable nodes keep pred -1.
            return dist;
        }

        /// <summary>0‥3 가로/세로, 4‥7 대각, 8‥15 (1,2) 방향 이동.</summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1,  1, 1, -1, -1,  2,  2, -2, -2 };
        private static readonly int[] Dy = { 0, 0, 1, -1, 1, -1, 1, -1,  2, -2, 2, -2,  1, -1,  1, -1 };
        /// <summary>
        /// Step lengths in cells, multiplied by Resolution in Dijkstra; the order matches Dx and Dy
        /// index for index.
        /// </summary>
        private static readonly double[] Len = {
            1, 1, 1, 1,
            Math.Sqrt(2), Math.Sqrt(2), Math.Sqrt(2), Math.Sqrt(2),
            Math.Sqrt(5), Math.Sqrt(5), Math.Sqrt(5), Math.Sqrt(5),
            Math.Sqrt(5), Math.Sqrt(5), Math.Sqrt(5), Math.Sqrt(5) };

        /// <summary>
        /// 가로/세로 이동은 항상 허용한다. 대각과 (1,2) 방향 이동은 지나는 인접 셀 두 개가
        /// 모두 이동 가능해야 한다(벽 모서리 관통 금지).
        /// </summary>
        private static bool Passable(SpaceRaster raster, int c, int r, int k)
        {
            // Bounds on the target were checked by the caller, and every cell tested below lies
            // between source and target, so no index can leave the grid.
            if (k < 4) return true;
            int dx = Dx[k], dy = Dy[k];
            // Example: moving from (5,5) to (6,6) needs (6,5) and (5,6) walkable.
            if (k < 8) // 대각: 출발 셀의 두 인접 셀이 모두 이동 가능해야 한다(벽 모서리 관통 금지)
                return raster.Walkable[raster.Index(c + dx, r)] && raster.Walkable[raster.Index(c, r + dy)];
            // (1,2) 방향: 긴 축으로 한 칸 간 셀과 그 대각 셀을 요구한다.
            int i = Math.Sign(dx), j = Math.Sign(dy);
            // Example: dx 2, dy 1 from (5,5) needs (6,5) and (6,6) walkable to reach (7,6).
            if (Math.Abs(dx) == 2)
                return raster.Walkable[raster.Index(c + i, r)] && raster.Walkable[raster.Index(c + i, r + j)];
            // Example: dx 1, dy 2 from (5,5) needs (5,6) and (6,6) walkable to reach (6,7).
            return raster.Walkable[raster.Index(c, r + j)] && raster.Walkable[raster.Index(c + i, r + j)];
        }

        /// <summary>경로를 노드 순서로 꺼낸다(이동 안내문 작성용).</summary>
        public List<Pt> PathFrom(int[] pred, int node, out int rootNode)
        {
            var list = new List<Pt>();
            rootNode = node;
            int guard = 0;
            // The guard caps the walk at NodeCount + 1 steps, so a pred array with a loop can't
            // trap it.
            while (node >= 0 && guard++ < NodeCount + 1)
            {
                list.Add(PointOf(node));
                rootNode = node;
                node = pred[node];
            }
            // rootNode ends as the last node visited, which is the source when the walk stopped at
            // pred -1.
            return list; // 도착 -> 출발
        }

        // ============================================================

        /// <summary>문(출입구) 하나를 그래프에 끼우는 노드. 양쪽 Space의 격자를 잇는다.</summary>
        public sealed class DoorNode
        {
            /// <summary>
            /// Graph node id of this door, which is also its position in the numbering after all
            /// cell nodes.
            /// </summary>
            public int Node { get; set; }
            public OpeningGeometry Opening { get; set; } = new OpeningGeometry();
            public Pt Center { get; set; } = new Pt();
            /// <summary>
            /// Spaces actually connected to the door: one for a one-sided exit, two for a linked
            /// two-sided door.
            /// </summary>
            public List<string> SpaceKeys { get; set; } = new List<string>();
        }
    }
}
