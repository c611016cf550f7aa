/*
 * Finds path reinforcements already placed in the active view and reduces each to a local frame: a
 * trajectory line, its midpoint, a tangent, the host plane normal and a bar direction turned
 * toward the side where its own bars lie. CollectExistingPrInfosOnActiveView drives this, calling
 * ExtractPathLinePreferNonBar, GetHostPlaneNormal and BarsSideSign for each element. The resulting
 * LocalPrInfo objects feed IsCoveredByPR_NoAnch_Asym, which tests whether a DirectShape zone on
 * the same host lies inside the path's rectangle. The remaining helpers read the UI checkboxes to
 * choose a single direction and level or a governing AS value, and round a length up to a list of
 * preferred lengths.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using LIRA_PathReinf.Models;
using LIRA_PathReinf.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LIRA_PathReinf
{
    internal static class ExistingPrUtils
    {
        internal static List<LocalPrInfo> CollectExistingPrInfosOnActiveView(
            Document doc, AxisPair axes, string dirSel)
        {
            // With no active view an empty list is returned and nothing is collected.
            var view = doc.ActiveView;
            var list = new List<LocalPrInfo>();
            if (view == null) return list;

            var prs = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(PathReinforcement)).Cast<PathReinforcement>().ToList();

            foreach (var pr in prs)
            {
                var barLenParam = pr.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1);
                // A missing length parameter leaves the bar length at 0, so PreferNonBarLines
                // later keeps every candidate line.
                double barLenFt = barLenParam?.AsDouble() ?? 0.0;

                var line = ExtractPathLinePreferNonBar(pr, barLenFt, axes, dirSel);
                if (line == null) continue;

                var p0 = line.GetEndPoint(0);
                var p1 = line.GetEndPoint(1);
                // The midpoint of the trajectory is the origin of the frame, so the coverage test
                // measures half the trajectory length to each side of it.
                var origin = (p0 + p1) * 0.5;

                var hostNormal = GetHostPlaneNormal(doc, pr) ?? XYZ.BasisZ;
                var tangent = (p1 - p0).Normalize();
                // Tangent crossed with the host normal gives a direction in the host plane square
                // to the path, but with either sign until BarsSideSign settles it.
                var barsDir = tangent.CrossProduct(hostNormal).Normalize();
                // barsDir is turned to the side the path's own bars lie on.
                if (BarsSideSign(doc, view, pr, origin, barsDir) < 0) barsDir = barsDir.Negate();

                var hostIdParam = pr.get_Parameter(BuiltInParameter.HOST_ID_PARAM);
                var hostId = hostIdParam?.AsElementId() ?? ElementId.InvalidElementId;
                double trajHalf = 0.5 * line.Length;

                list.Add(new LocalPrInfo
                {
                    Id = pr.Id,
                    HostId = hostId,
                    Traj = line,
                    Origin = origin,
                    Tangent = tangent,
                    Normal = hostNormal,
                    BarsDir = barsDir,
                    TrajHalf = trajHalf,
                    BarLenFt = barLenFt
                });
            }
            return list;
        }

        /// <summary>
        /// The side of the path, along dir, where the bounding-box centre of its first off-path
        /// RebarInSystem falls: +1 or −1, or null when no bar set tells.
        /// </summary>
        internal static int? BarsSideSign(Document doc, View view, PathReinforcement pr, XYZ origin, XYZ dir)
        {
            foreach (var depId in pr.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem))))
            {
                var bb = (doc.GetElement(depId) as RebarInSystem)?.get_BoundingBox(view);
                if (bb == null) continue;
                var dv = ((bb.Min + bb.Max) * 0.5 - origin).DotProduct(dir);
                // A bar centre within 1e-6 ft of the path line gives no side, so the loop moves on
                // to the next dependent bar set.
                if (Math.Abs(dv) > 1e-6) return dv > 0.0 ? +1 : -1;
            }
            return null;
        }

        internal static bool TrySelectSingleModeFromVm(
            UiState vm, Action<string> log,
            out string dir, out string lvl)
        {
            // The out values get defaults first because they must be assigned on every path,
            // including the failure return.
            dir = "X"; lvl = "Низ";

            bool lowX = vm?.LowX == true;
            bool lowY = vm?.LowY == true;
            bool topX = vm?.TopX == true;
            bool topY = vm?.TopY == true;

            // Exactly one of the four checkboxes must be ticked; two or none log the message and
            // return false.
            int cnt = (lowX ? 1 : 0) + (lowY ? 1 : 0) + (topX ? 1 : 0) + (topY ? 1 : 0);
            if (cnt != 1)
            {
                log?.Invoke("Выберите ровно один чекбокс: Низ по X, Низ по Y, Верх по X или Верх по Y.");
                return false;
            }
            if (lowX) { dir = "X"; lvl = "Низ"; return true; }
            if (topX) { dir = "X"; lvl = "Верх"; return true; }
            if (lowY) { dir = "Y"; lvl = "Низ"; return true; }

            // Reached only when TopY alone is ticked, since the count is 1 and the other three
            // cases have returned.
            dir = "Y"; lvl = "Верх"; 
            return true;
        }

        // удобный контейнер
        internal class LocalPrInfo
        {
            public ElementId Id;
            public ElementId HostId;
            /// <summary>
            /// Traj, Origin, Tangent, Normal and BarsDir are in model coordinates; TrajHalf and
            /// BarLenFt are lengths in feet.
            /// </summary>
            public Line Traj;
            public XYZ Origin;
            public XYZ Tangent;
            public XYZ Normal;
            public XYZ BarsDir;
            public double TrajHalf;
            public double BarLenFt;
            public int D_mm;
            public int S_mm;
        }

        /// <summary>
        /// Gathers candidate lines from geometry, dependent curve elements and the location curve,
        /// in that order, so the first candidate wins unless the bar-length or direction filter
        /// removes it.
        /// </summary>
        internal static Line ExtractPathLinePreferNonBar(
        PathReinforcement pr,
        double barLenFt,
        AxisPair axes,
        string dirSel)
        {
            var cand = new List<Line>();

            var geomOpts = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            var geom = pr.get_Geometry(geomOpts);
            if (geom != null)
            {
                foreach (GeometryObject go in geom)
                {
                    if (go is Line l) { cand.Add(l); continue; }
                    // Candidates keep the order they are found in, which matters because the first
                    // surviving line is returned.
                    if (go is Curve c && c is Line l2) { cand.Add(l2); continue; }

                    if (go is GeometryInstance gi)
                    {
                        // Nested instance geometry is searched one level deep, in model
                        // coordinates.
                        var inst = gi.GetInstanceGeometry();
                        if (inst == null) continue;
                        foreach (GeometryObject ig in inst)
                        {
                            if (ig is Line ln) { cand.Add(ln); continue; }
                            if (ig is Curve cr && cr is Line ln2) { cand.Add(ln2); continue; }
                        }
                    }
                }
            }

            // модельные линии-зависимости
            var doc = pr.Document;
            var depIds = pr.GetDependentElements(
                new ElementClassFilter(typeof(CurveElement)));
            foreach (var id in depIds)
            {
                if (doc.GetElement(id) is CurveElement ce && ce.GeometryCurve is Line l)
                    cand.Add(l);
            }

            if (pr.Location is LocationCurve lc && lc.Curve is Line baseLine)
                cand.Add(baseLine);

            if (cand.Count == 0) return null;

            cand = PreferNonBarLines(cand, barLenFt);

            // With X selected only lines close to square to the X axis stay (absolute cosine at
            // most 0.2, about 78° or more away); if none pass, the unfiltered list is kept.
            if (!string.IsNullOrEmpty(dirSel) &&
                dirSel.ToUpperInvariant() == "X" && axes != null && axes.X != null)
            {
                var ex = NormalizeSafe(axes.X);
                var filtered = new List<Line>();
                foreach (var l in cand)
                    if (Math.Abs(NormalizeSafe(l.Direction).DotProduct(ex)) <= 0.2)
                        filtered.Add(l);
                if (filtered.Count > 0) cand = filtered;
            }
            // The Y branch applies the same test against the Y axis.
            if (!string.IsNullOrEmpty(dirSel) &&
                dirSel.ToUpperInvariant() == "Y" && axes != null && axes.Y != null)
            {
                var ey = NormalizeSafe(axes.Y);
                var filtered = new List<Line>();
                foreach (var l in cand)
                    if (Math.Abs(NormalizeSafe(l.Direction).DotProduct(ey)) <= 0.2)
                        filtered.Add(l);
                if (filtered.Count > 0) cand = filtered;
            }

            return cand[0];
        }

        /// <summary>
        /// A line within 5 % (at least 10 mm) of the bar length is taken for a bar, as in
        /// PathReinPlacer: the other lines are returned when there are any, else all of them.
        /// </summary>
        internal static List<Line> PreferNonBarLines(List<Line> lines, double barLenFt)
        {
            // Example: bar length 3 ft gives tolerance max(0.15, about 0.033) = 0.15 ft, so a 3.1
            // ft line is taken for a bar and a 5 ft line is kept.
            double lenTolFt = Math.Max(0.05 * barLenFt, UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters));
            var nonBar = lines.Where(l => Math.Abs(l.Length - barLenFt) > lenTolFt).ToList();
            // A zero bar length, or all lines looking like bars, returns the input list unchanged.
            return barLenFt > 1e-9 && nonBar.Count > 0 ? nonBar : lines;
        }

        private static XYZ NormalizeSafe(XYZ v)
        {
            if (v == null) return XYZ.BasisX;
            var len = v.GetLength();
            // Null or near-zero vectors fall back to the X basis so the dot products above never
            // divide by zero.
            return len < 1e-12 ? XYZ.BasisX : v.Multiply(1.0 / len);
        }

        internal static XYZ GetHostPlaneNormal(Document doc, PathReinforcement pr)
        {
            var hostParam = pr.get_Parameter(
                BuiltInParameter.HOST_ID_PARAM);
            var hostId = hostParam?.AsElementId() ?? ElementId.InvalidElementId;

            var host = (hostId != ElementId.InvalidElementId)
                ? doc.GetElement(hostId) : null;

            // Floors are taken as horizontal and walls use their orientation; any other host falls
            // back to the active view direction, then to Z.
            if (host is Floor) return XYZ.BasisZ;
            if (host is Wall w) return w.Orientation;

            var viewDir = doc.ActiveView?.ViewDirection;
            if (viewDir != null && viewDir.GetLength() > 1e-9)
                return viewDir.Normalize();

            return XYZ.BasisZ;
        }

        /// <summary>
        /// A zone counts as covered only when every vertex lies inside the rectangle spanned by the
        /// path: within half the trajectory length along it, and from zero up to the bar length
        /// along the bar direction, which points to the side the path's own bars lie on.
        /// </summary>
        internal static bool IsCoveredByPR_NoAnch_Asym(
            Document doc,
            DsInfo d,
            LocalPrInfo pr,
            Dictionary<ElementId, List<XYZ>> vertCache)
        {
            if (d.Host == null) return false;
            if (pr.HostId != d.Host.Id) return false;

            List<XYZ> verts;
            // Vertices are cached per zone so one zone tested against many paths is triangulated
            // once; empty results are not cached and are recomputed on the next call.
            if (!vertCache.TryGetValue(d.Id, out verts))
            {
                verts = DsHelpers.GetDsVertices(d.DS, 1.0);
                if (verts == null || verts.Count == 0) return false;
                vertCache[d.Id] = verts;
            }

            var p0 = pr.Origin;
            var w = pr.BarsDir;
            var u = pr.Tangent;
            if (w.CrossProduct(u).DotProduct(pr.Normal) < 0.0)
                u = u.Negate();

            double k = pr.TrajHalf;
            double t1 = 0.0;
            double t2 = pr.BarLenFt;

            foreach (var p in verts)
            {
                var rel = p - p0;
                double t = rel.DotProduct(w);
                // Example: TrajHalf 2 ft and BarLenFt 3 ft; a vertex 1.5 ft along the tangent and
                // 2.9 ft along the bars passes, while one at −0.1 ft along the bars fails.
                if (Math.Abs(rel.DotProduct(u)) > k + 1e-6) return false;
                if (t < t1 - 1e-6 || t > t2 + 1e-6) return false;
            }

            return true;
        }

        internal static double SelectASByVm(DsInfo d, UiState vm)
        {
            var fits = new List<double>(4);
            if (vm?.LowX == true) fits.Add(d.AS1_Full);
            if (vm?.TopX == true) fits.Add(d.AS2_Full);
            if (vm?.LowY == true) fits.Add(d.AS3_Full);
            if (vm?.TopY == true) fits.Add(d.AS4_Full);
            // With no checkbox ticked AS1_Full is returned.
            if (fits.Count == 0) return d.AS1_Full;

            double asOut = 0.0;
            // The largest AS among the ticked directions governs; for example LowX with AS1 5.2
            // and TopY with AS4 7.1 give 7.1. Since asOut starts at 0, all-negative values return
            // 0.
            foreach (var v in fits) if (v > asOut) asOut = v;
            return asOut;
        }

        internal static double RoundUpToPreferredFt(double rawLenFt, string preferredCsv)
        {
            var list = ParseCsvIntListSafe(preferredCsv);
            if (list.Count == 0) return rawLenFt;
            list.Sort();

            // Example: preferred "1000;1500,2000" and a raw 1234 mm give 1500 mm; a raw 2500 mm
            // gives the largest, 2000 mm, returned in feet.
            double rawMm = UnitUtils.ConvertFromInternalUnits(rawLenFt, UnitTypeId.Millimeters);
            foreach (var mm in list)
                if (mm >= rawMm - 1e-6)
                    return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

            var maxMm = list[list.Count - 1];
            return UnitUtils.ConvertToInternalUnits(maxMm, UnitTypeId.Millimeters);
        }

        private static List<int> ParseCsvIntListSafe(string csv)
        {
            var res = new List<int>();
            if (string.IsNullOrWhiteSpace(csv)) return res;
            var parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
                if (int.TryParse(p.Trim(), out var v)) res.Add(v);
            res.Sort();
            return res;
        }

    }
}
