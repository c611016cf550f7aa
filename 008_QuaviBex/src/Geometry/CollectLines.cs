using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// Lines of a view's elements for dimensioning: collected from the geometry the view shows, filtered, and
    /// grouped by their direction in the view plane.
    /// </summary>
    public static class CollectLines
    {
        /// <summary>Collinear pieces closer than this (about 300 mm) count as one run in FilterByGapAndLength.</summary>
        private const double GapTolerance = 1.0;

        /// <summary>
        /// The straight edges (and, for rebar, one line per visible bar) of the view's elements of the chosen kinds,
        /// at least minLengthFt long. They are taken from the geometry with references for this view, the same
        /// geometry the dimension's references are looked up in.
        /// </summary>
        public static IList<LineItem> Collect(Document doc, View view, double minLengthFt, ISet<LineSourceKind> kinds, Action<string> log)
        {
            var result = new List<LineItem>();
            if (doc == null || view == null || kinds == null)
                return result;

            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = view };
            foreach (var kind in kinds)
            {
                var elements = ElementsOfKind(doc, view, kind);
                int before = result.Count;
                foreach (var e in elements)
                {
                    var geometry = e.get_Geometry(options);
                    if (geometry == null)
                        continue;
                    foreach (var line in Lines(geometry))
                    {
                        if (line.Length >= minLengthFt)
                            result.Add(new LineItem(e.Id, line, kind));
                    }
                }
                log?.Invoke($"CollectLines: {kind}: элементов {elements.Count}, линий {result.Count - before}");
            }
            return result;
        }

        /// <summary>
        /// Keeps the lines that belong to a long run: collinear lines in the view plane whose pieces follow one
        /// another with gaps of at most about 300 mm make a run, and a run shorter than minLengthFt is dropped with
        /// all its lines. Lines seen end-on (along the view direction) are dropped too.
        /// </summary>
        public static IList<LineItem> FilterByGapAndLength(IList<LineItem> items, View view, double minLengthFt)
        {
            var result = new List<LineItem>();
            if (items == null || view == null)
                return result;

            var viewDir = view.ViewDirection.Normalize();
            var flat = items
                .Select(it => (Item: it, Dir: InViewPlane(it.Line.Direction, viewDir)))
                .Where(x => !x.Dir.IsZeroLength())
                .ToList();

            var used = new bool[flat.Count];
            for (int i = 0; i < flat.Count; i++)
            {
                if (used[i]) continue;
                var dir = Canonical(flat[i].Dir.Normalize(), view);
                var across = viewDir.CrossProduct(dir).Normalize();
                double offset = flat[i].Item.Line.GetEndPoint(0).DotProduct(across);

                // Every unused line on the same line in the view: parallel, at the same offset across it.
                var line = new List<int>();
                for (int j = i; j < flat.Count; j++)
                {
                    if (used[j]) continue;
                    var dj = flat[j].Dir.Normalize();
                    if (Math.Abs(Math.Abs(dj.DotProduct(dir)) - 1.0) > 1e-9) continue;
                    if (Math.Abs(flat[j].Item.Line.GetEndPoint(0).DotProduct(across) - offset) > 1e-6) continue;
                    line.Add(j);
                    used[j] = true;
                }

                // Pieces along the line, chained into runs across small gaps.
                var pieces = line
                    .Select(j => (Index: j, A: Math.Min(At(flat[j].Item, 0, dir), At(flat[j].Item, 1, dir)), B: Math.Max(At(flat[j].Item, 0, dir), At(flat[j].Item, 1, dir))))
                    .OrderBy(p => p.A)
                    .ToList();
                var run = new List<int>();
                double runStart = pieces[0].A, runEnd = pieces[0].B;
                foreach (var p in pieces)
                {
                    if (p.A > runEnd + GapTolerance)
                    {
                        if (runEnd - runStart >= minLengthFt) result.AddRange(run.Select(k => flat[k].Item));
                        run.Clear();
                        runStart = p.A;
                    }
                    run.Add(p.Index);
                    runEnd = Math.Max(runEnd, p.B);
                }
                if (runEnd - runStart >= minLengthFt) result.AddRange(run.Select(k => flat[k].Item));
            }
            return result;
        }

        /// <summary>
        /// Groups the lines whose directions in the view plane lie within angleToleranceDeg of the group's first line.
        /// Lines seen end-on belong to no group.
        /// </summary>
        public static IList<DirectionGroup> GroupByDirection(IList<LineItem> items, View view, double angleToleranceDeg)
        {
            var groups = new List<(XYZ Dir, DirectionGroup Group)>();
            if (items == null || view == null)
                return new List<DirectionGroup>();

            var viewDir = view.ViewDirection.Normalize();
            double cosTol = Math.Cos(angleToleranceDeg * Math.PI / 180.0);
            foreach (var item in items)
            {
                var d = InViewPlane(item.Line.Direction, viewDir);
                if (d.IsZeroLength()) continue;
                d = d.Normalize();

                var match = groups.FirstOrDefault(g => Math.Abs(g.Dir.DotProduct(d)) >= cosTol);
                if (match.Group == null)
                {
                    var dir = Canonical(d, view);
                    match = (dir, new DirectionGroup { Dir3D = viewDir.CrossProduct(dir).Normalize() });
                    groups.Add(match);
                }
                match.Group.Items.Add(item);
            }
            return groups.Select(g => g.Group).ToList();
        }

        private static List<Element> ElementsOfKind(Document doc, View view, LineSourceKind kind)
        {
            var collector = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType();
            switch (kind)
            {
                case LineSourceKind.Wall: return collector.OfCategory(BuiltInCategory.OST_Walls).ToList();
                case LineSourceKind.Column: return collector.OfCategory(BuiltInCategory.OST_StructuralColumns).ToList();
                case LineSourceKind.Beam: return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).ToList();
                case LineSourceKind.Slab: return collector.OfCategory(BuiltInCategory.OST_Floors).ToList();
                case LineSourceKind.Foundation: return collector.OfCategory(BuiltInCategory.OST_StructuralFoundation).ToList();
                case LineSourceKind.Rebar: return collector.OfClass(typeof(Rebar)).ToList();
                case LineSourceKind.RebarInSystem: return collector.OfClass(typeof(RebarInSystem)).ToList();
                default: return new List<Element>();
            }
        }

        /// <summary>Straight edges of solids and stand-alone lines, nested instances included.</summary>
        private static IEnumerable<Line> Lines(GeometryElement geometry)
        {
            foreach (var obj in geometry)
            {
                if (obj is GeometryInstance inst)
                {
                    var instGeom = inst.GetInstanceGeometry();
                    if (instGeom == null) continue;
                    foreach (var l in Lines(instGeom)) yield return l;
                }
                else if (obj is Solid solid && solid.Edges != null)
                {
                    foreach (Edge edge in solid.Edges)
                        if (edge?.AsCurve() is Line l) yield return l;
                }
                else if (obj is Line line)
                {
                    yield return line;
                }
                else if (obj is GeometryElement child)
                {
                    foreach (var l in Lines(child)) yield return l;
                }
            }
        }

        private static XYZ InViewPlane(XYZ v, XYZ viewDir) => v - viewDir * v.DotProduct(viewDir);

        /// <summary>One of the two opposite directions, always the same one: the one pointing right, else up.</summary>
        private static XYZ Canonical(XYZ d, View view)
        {
            double r = d.DotProduct(view.RightDirection);
            return r < -1e-9 || (Math.Abs(r) <= 1e-9 && d.DotProduct(view.UpDirection) < 0) ? d.Negate() : d;
        }

        private static double At(LineItem item, int end, XYZ dir) => item.Line.GetEndPoint(end).DotProduct(dir);
    }
}
