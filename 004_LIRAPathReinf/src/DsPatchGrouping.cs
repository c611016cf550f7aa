using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LIRA_PathReinf.Models;

namespace LIRA_PathReinf
{
    /// <summary>
    /// Группировка ДС в «пэтчи» по BBox‑смыканию с допуском tolerMm (в мм).
    /// Правило объединения: если BBox
    /// касаются/пересекаются (с учётом tolerance) — это один пэтч (один узел в результирующей модели).
    /// </summary>
    public static class DsPatchGrouping
    {
        /// <summary>Строит пэтчи для выбранного подхоста.</summary>
        public static List<DsPatch> BuildPatches(
            Dictionary<PatchKey, List<DsInfo>> dict,
            double toleranceMm)
        {
            var result = new List<DsPatch>();
            // Revit internal length unit is feet, so tol is compared directly with bbox
            // coordinates. Example: 5 mm becomes about 0.0164 ft.
            double tol = UnitUtils.ConvertToInternalUnits(toleranceMm, UnitTypeId.Millimeters);

            foreach (var kv in dict)
            {
                // Entries without a bbox are dropped before indexing, so they belong to no patch
                // at all.
                var list = kv.Value?.Where(d => d?.Bbox != null).ToList();
                if (list == null || list.Count == 0) continue;

                // DSU
                var uf = new UnionFind(list.Count);

                for (int i = 0; i < list.Count; i++)
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        // The host kind of the key picks the test. Slabs use the XY projection;
                        // every other kind uses the full box gap in X, Y and Z, so members of a
                        // wall in any direction are kept apart by their spacing along it.
                        if (BboxTouchOrClose(list[i].Bbox, list[j].Bbox, tol, kv.Key.Host.Kind))
                            uf.Union(i, j);
                    }

                // Собираем группы
                var groups = list
                    .Select((ds, idx) => new { ds, root = uf.Find(idx) })
                    .GroupBy(x => x.root)
                    .Select(g => g.Select(x => x.ds).ToList())
                    .ToList();

                foreach (var g in groups)
                {
                    var pid = new DsPatch
                    {
                        Key = kv.Key,
                    };
                    pid.Members.AddRange(g);
                    // Грубая оценка площади/длины
                    pid.ApproxAreaM2 = ApproxAreaM2(g, kv.Key.Host.Kind);
                    result.Add(pid);
                }
            }
            return result;
        }

        // Вспомогательные структуры/методы (минимум)
        private sealed class UnionFind
        {
            private int[] p, r;
            public UnionFind(int n) { p = Enumerable.Range(0, n).ToArray(); r = new int[n]; }
            /// <summary>
            /// Path compression: every node on the walk is relinked straight to the root, so later
            /// Finds on it return in one step.
            /// </summary>
            public int Find(int x) => p[x] == x ? x : (p[x] = Find(p[x]));
            public void Union(int a, int b)
            {
                a = Find(a); b = Find(b);
                if (a == b) return;
                // Union by rank keeps trees shallow. Rank only grows when two equal-rank roots
                // merge, and the root from a is kept.
                if (r[a] < r[b]) p[a] = b;
                else if (r[a] > r[b]) p[b] = a;
                else { p[b] = a; r[a]++; }
            }
        }

        private static double ApproxAreaM2(List<DsInfo> list, HostKind kind)
        {
            // Products of foot lengths give ft², which is converted to m² once at the end.
            // Example: 10 ft × 10 ft = 100 ft², about 9.29 m².
            double area = 0.0; // внутр. ед. = ft²

            foreach (var d in list)
            {
                var bb = d.Bbox;
                if (bb == null) continue;

                if (kind == HostKind.Slab)
                {
                    // для плиты считаем по XY
                    double lx = Math.Abs(bb.Max.X - bb.Min.X); // ft
                    double ly = Math.Abs(bb.Max.Y - bb.Min.Y); // ft
                    // Overlapping members are summed in full, so shared area is counted more than
                    // once. The result is an upper estimate.
                    area += lx * ly;                               // ft² (без двойного учёта)
                }
                else
                {
                    // для стен и остального — длина в плане × высота
                    double sy = Math.Sqrt(Math.Pow(bb.Max.X - bb.Min.X, 2) + Math.Pow(bb.Max.Y - bb.Min.Y, 2)); // ft
                    // The length in plan holds for a wall in any direction, so the estimate is
                    // length × height.
                    double sz = Math.Abs(bb.Max.Z - bb.Min.Z); // ft
                    area += sy * sz;                               // ft²
                }
            }

            // РОВНО ОДНА конверсия в м²
            return UnitUtils.ConvertFromInternalUnits(area, UnitTypeId.SquareMeters);
        }

        /// <summary>
        /// Касание/смыкание по расстоянию между BBox‑интервалами с учётом допуска tol.
        /// Для стен — зазор по X, Y и Z; для плит — проекция на XY.
        /// </summary>
        private static bool BboxTouchOrClose(BoundingBoxXYZ a, BoundingBoxXYZ b, double tol, HostKind kind)
        {
            if (a == null || b == null) return false;

            if (kind == HostKind.Slab)
            {
                // Min/Max are re-sorted per axis so a box with swapped corners still yields valid
                // intervals.
                double minX1 = Math.Min(a.Min.X, a.Max.X), maxX1 = Math.Max(a.Min.X, a.Max.X);
                double minY1 = Math.Min(a.Min.Y, a.Max.Y), maxY1 = Math.Max(a.Min.Y, a.Max.Y);

                double minX2 = Math.Min(b.Min.X, b.Max.X), maxX2 = Math.Max(b.Min.X, b.Max.X);
                double minY2 = Math.Min(b.Min.Y, b.Max.Y), maxY2 = Math.Max(b.Min.Y, b.Max.Y);

                // Gap between two intervals along one axis: positive when they are apart, clamped
                // to 0 when they overlap. Example: [0,2] and [3,5] give max(3-2, 0-5) = 1.
                double dx = Math.Max(0, Math.Max(minX2 - maxX1, minX1 - maxX2));
                double dy = Math.Max(0, Math.Max(minY2 - maxY1, minY1 - maxY2));

                // Euclidean distance between the two rectangles, so corner-to-corner gaps are
                // judged diagonally. Gaps of 0.003 ft on both X and Y give about 0.0042 ft and
                // fail a tol of 0.004 ft.
                return Math.Sqrt(dx * dx + dy * dy) <= tol;
            }
            else
            {
                // Стены: работаем по X/Y/Z
                double minX1 = Math.Min(a.Min.X, a.Max.X), maxX1 = Math.Max(a.Min.X, a.Max.X);
                double minY1 = Math.Min(a.Min.Y, a.Max.Y), maxY1 = Math.Max(a.Min.Y, a.Max.Y);
                double minZ1 = Math.Min(a.Min.Z, a.Max.Z), maxZ1 = Math.Max(a.Min.Z, a.Max.Z);

                double minX2 = Math.Min(b.Min.X, b.Max.X), maxX2 = Math.Max(b.Min.X, b.Max.X);
                double minY2 = Math.Min(b.Min.Y, b.Max.Y), maxY2 = Math.Max(b.Min.Y, b.Max.Y);
                double minZ2 = Math.Min(b.Min.Z, b.Max.Z), maxZ2 = Math.Max(b.Min.Z, b.Max.Z);

                double dx = Math.Max(0, Math.Max(minX2 - maxX1, minX1 - maxX2));
                double dy = Math.Max(0, Math.Max(minY2 - maxY1, minY1 - maxY2));
                double dz = Math.Max(0, Math.Max(minZ2 - maxZ1, minZ1 - maxZ2));

                return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= tol;
            }
        }

        private static bool RangesTouchOrClose(
            (double, double, double, double) A,
            (double, double, double, double) B,
            double tol)
        {
            double minU1 = Math.Min(A.Item1, A.Item2), maxU1 = Math.Max(A.Item1, A.Item2);
            double minV1 = Math.Min(A.Item3, A.Item4), maxV1 = Math.Max(A.Item3, A.Item4);

            double minU2 = Math.Min(B.Item1, B.Item2), maxU2 = Math.Max(B.Item1, B.Item2);
            double minV2 = Math.Min(B.Item3, B.Item4), maxV2 = Math.Max(B.Item3, B.Item4);

            double du = Math.Max(0, Math.Max(minU2 - maxU1, minU1 - maxU2));
            double dv = Math.Max(0, Math.Max(minV2 - maxV1, minV1 - maxV2));

            return Math.Sqrt(du * du + dv * dv) <= tol;
        }

        
        /// <summary>
        /// Группировка пэтчей по вершинам БЕЗ расчёта сил.
        /// Для каждой пачки ДС, сгруппированных по ключу,
        /// вершины каждой ДС приводятся к локальной системе её хоста
        /// (проекции на XVec и YVec плоскости хоста).
        /// Касания считаются по 2D‑диапазонам в этой плоскости + tolerance.
        /// </summary>
        public static List<DsPatch> BuildPatchesByVertices(
            Dictionary<PatchKey, List<DsInfo>> dict,
            double toleranceMm)
        {
            var result = new List<DsPatch>();
            double tol = UnitUtils.ConvertToInternalUnits(toleranceMm, UnitTypeId.Millimeters);

            foreach (var kv in dict)
            {
                var list = kv.Value;
                if (list == null || list.Count == 0) continue;
                

                // Диапазоны (мин/макс) ДС в локальной 2D-системе хоста
                var ranges = new List<(double uMin, double uMax, double vMin, double vMax)>(list.Count);

                foreach (var ds in list)
                {
                    // локальная система координат хоста ДС
                    Plane hostPlane = ds.Host?.Plane;

                    if (hostPlane == null)
                    {
                        // Entries with no host plane still get a range so ranges[i] stays aligned
                        // with list[i]. The range is NaN, which touches no other, so such an entry
                        // forms a patch of its own.
                        ranges.Add((double.NaN, double.NaN, double.NaN, double.NaN));
                        continue;
                    }

                    // Vertices are projected onto the host's XVec/YVec, so walls at any angle are
                    // measured in their own plane instead of world axes.
                    var pts = DsHelpers.GetDsVertices(ds.DS, 1.0);

                    double minU, maxU, minV, maxV;

                    if (pts == null || pts.Count == 0)
                    {
                        var bb = ds.Bbox;
                        if (bb == null)
                        {
                            ranges.Add((double.NaN, double.NaN, double.NaN, double.NaN));
                            continue;
                        }

                        // All 8 bbox corners are used so the projected range covers the whole box
                        // whatever the orientation of the host plane.
                        pts = new List<XYZ>
                        {
                            new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                            new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                            new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                            new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                            new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                            new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                            new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                            new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
                        };
                    }

                    // проекция в ЛОКАЛЬНУЮ СК ХОСТА, а не в XYZ здания
                    minU = minV = double.PositiveInfinity;
                    // With at least one point these infinities are always overwritten, so no
                    // infinite range reaches RangesTouchOrClose.
                    maxU = maxV = double.NegativeInfinity;

                    foreach (var x in pts)
                    {
                        // относительные координаты
                        var r = x - hostPlane.Origin;
                        // проекции на оси СК хоста
                        double u = r.DotProduct(hostPlane.XVec);
                        double v = r.DotProduct(hostPlane.YVec);

                        // Two separate ifs instead of else-if, so a single point sets both min and
                        // max.
                        if (u < minU) minU = u; if (u > maxU) maxU = u;
                        if (v < minV) minV = v; if (v > maxV) maxV = v;
                    }

                    ranges.Add((minU, maxU, minV, maxV));
                }

                // 2) Объединение в пэтчи по касанию диапазонов с учётом допуска tol
                var uf = new UnionFind(list.Count);

                // Pairwise check is O(n²) per key. Transitivity comes from the union-find: A near
                // B and B near C put A, B and C in one patch even when A and C are far apart.
                for (int i = 0; i < list.Count; i++)
                {
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if (RangesTouchOrClose(ranges[i], ranges[j], tol))
                            uf.Union(i, j);
                    }
                }

                // 3) Формируем сами пэтчи
                var groups = list
                    .Select((ds, idx) => new { ds, root = uf.Find(idx) })
                    .GroupBy(x => x.root)
                    .Select(g => g.Select(x => x.ds).ToList())
                    .ToList();

                foreach (var g in groups)
                {
                    var pid = new DsPatch
                    {
                        Key = kv.Key,
                    };
                    // ApproxAreaM2 is not filled here, so patches from this method keep the
                    // default value of DsPatch.
                    pid.Members.AddRange(g);
                   
                    result.Add(pid);
                }
            }

            return result;
        }

    }
}
