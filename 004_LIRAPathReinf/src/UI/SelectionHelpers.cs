/*
 * Provides interactive Revit picks for host floors and walls and for the X and Y reinforcement
 * axes, each returned as a direction vector. The path that works on already chosen hosts limits
 * clicks to their ids and snaps each clicked point to the nearest solid edge of the clicked
 * element. It then takes the direction from the first snapped point to the second. Other variants
 * take the direction from two free points, from two points on one host projected into its plane,
 * or from a picked edge plus a click near one of its ends. Failed snaps and zero-length directions
 * on the host-edge path end the pick with Revit's OperationCanceledException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QuaviBex.RevitCommon;
using LIRA_PathReinf.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LIRA_PathReinf.UI
{
    public static class SelectionHelpers
    {
        // Вспомогательный метод: найти ближайшее ребро Edge и точку на его кривой к pickPoint.
        private static bool TryGetNearestEdgeAndPoint(Document doc, Element el, XYZ pickPoint, out Edge edgeOut, out XYZ onCurve)
        {
            edgeOut = null;
            onCurve = null;

            // Fine detail and non-visible objects widen the set of edges that are searched.
            // References are not computed because only curve distances are measured.
            var opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };
            var geom = el.get_Geometry(opt);
            if (geom == null) return false;

            double bestDist = double.PositiveInfinity;
            Edge bestEdge = null;
            XYZ bestPoint = null;

            // Проверка одного Solid
            void ProbeSolid(Solid s)
            {
                foreach (Edge ed in s.Edges)
                {
                    var c = ed.AsCurve();
                    if (c == null) continue;

                    // Получаем параметры на кривой безопасно (без пустых catch)
                    var p0 = c.GetEndParameter(0);
                    var p1 = c.GetEndParameter(1);
                    // The ends are ordered so the clamp below always has a valid range.
                    if (p1 < p0) { var t = p0; p0 = p1; p1 = t; }

                    // Параметр проекции pickPoint на кривую
                    var ir = c.Project(pickPoint);
                    // If projection gives no result, the mid-parameter is used. Clamping then
                    // keeps the point on the edge: with range 0..10 and parameter 12, the point is
                    // evaluated at 10, the end point.
                    double param = ir?.Parameter ?? ((p0 + p1) * 0.5);
                    param = Math.Max(p0, Math.Min(param, p1));

                    // Точка на кривой и дистанция
                    var P = c.Evaluate(param, false);
                    double d = P.DistanceTo(pickPoint);

                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestEdge = ed;
                        bestPoint = P;
                    }
                }
            }

            // Solids (как есть)
            foreach (GeometryObject go in geom)
            {
                // Solids with no faces are skipped. Instance geometry is probed one level deep,
                // not recursively.
                if (go is Solid sol && sol.Faces.Size > 0) { ProbeSolid(sol); continue; }
                if (go is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null)
                        foreach (GeometryObject go2 in inst)
                            if (go2 is Solid sol2 && sol2.Faces.Size > 0) ProbeSolid(sol2);
                }
            }

            if (bestEdge == null) return false;
            edgeOut = bestEdge;
            onCurve = bestPoint;
            return true;
        }

        private class AllowedHostsFilter : ISelectionFilter
        {
            private readonly HashSet<ElementId> _ids;
            public AllowedHostsFilter(IEnumerable<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
            /// <summary>
            /// Both checks use the same id set. AllowReference matters because the picks below use
            /// PointOnElement references.
            /// </summary>
            public bool AllowElement(Element e) => e != null && _ids.Contains(e.Id);
            public bool AllowReference(Reference r, XYZ p) => r != null && _ids.Contains(r.ElementId);
        }

        // Два клика по рёбрам выбранных конструкций = направление оси
        private static XYZ PickAxisTwoClicksOnHostsEdges(
            UIDocument uidoc,
            HashSet<ElementId> allowedHostIds,
            string promptStart,
            string promptDir)
        {
            // The two clicks may hit the same host or different hosts. The direction runs from the
            // first snapped point to the second, so clicking in reverse order flips the axis.
            var sel = uidoc.Selection;
            var doc = uidoc.Document;
            var filter = new AllowedHostsFilter(allowedHostIds);

            // 1) Кликаем по ребру первой выбранной плиты → берём ТОЧКУ
            var r1 = sel.PickObject(ObjectType.PointOnElement, filter, promptStart);
            var el1 = doc.GetElement(r1.ElementId);
            var pickPt = r1.GlobalPoint;
            if (!TryGetNearestEdgeAndPoint(doc, el1, pickPt, out var edge1, out var P0))
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();

            // 2) Кликаем по ребру второй (можно той же) плиты → берём точку направления
            var r2 = sel.PickObject(ObjectType.PointOnElement, filter, promptDir);
            var el2 = doc.GetElement(r2.ElementId);
            var pickPt2 = r2.GlobalPoint;
            if (!TryGetNearestEdgeAndPoint(doc, el2, pickPt2, out var edge2, out var P1))
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();

            // Вектор направления
            var dir = (P1 - P0);

            // Фолбэк: если случайно одинаковые точки — берём сдвиг по самой кривой ребра
            if (dir.GetLength() < 1e-9)
            {
                var c = edge1.AsCurve();
                var a0 = c.GetEndParameter(0);
                var a1 = c.GetEndParameter(1);
                if (a1 < a0) { var t = a0; a0 = a1; a1 = t; }

                var ir = c.Project(P0);
                double a = ir?.Parameter ?? (0.5 * (a0 + a1));
                double step = (a1 - a0) * 0.001;
                var a2 = Math.Min(a1, a + step);
                dir = c.Evaluate(a2, false) - c.Evaluate(a, false);
            }

            if (dir.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException(); // вырожденно — пользователь кликнул "в пустоту"

            return dir.Normalize();
        }

        // Публичный метод, который ждёт MainWindow: по два клика для X и Y
        public static AxisPair PickAxisXandY_OnSelectedHostsEdges(UIDocument uidoc, IEnumerable<HostConstruct> hosts)
        {
            // Only the given host ids can be picked. X and Y are picked independently and returned
            // without the parallel check that PickAxisXandY applies.
            var allowed = new HashSet<ElementId>(hosts.Select(h => h.Id));
            var x = PickAxisTwoClicksOnHostsEdges(
                uidoc, allowed,
                "Ось X: кликните точку на любом ребре выбранных конструкций",
                "Ось X: кликните конечную точку на любом ребре (направление)"
            );
            var y = PickAxisTwoClicksOnHostsEdges(
                uidoc, allowed,
                "Ось Y: кликните точку на любом ребре выбранных конструкций",
                "Ось Y: кликните конечную точку на любом ребре (направление)"
            );
            return new AxisPair { X = x, Y = y };
        }

        #region "Заготовки методов выбора хоста/точек"

        // 1) «Прямой выбор хоста + двумя кликами в хосте»
        //    Возвращает выбранные Element'ы (плиты/стены)
        public static IList<Element> PickHostElements(UIDocument uidoc)
        {
            var sel = uidoc.Selection;
            var doc = uidoc.Document;

            // The filter limits picks to floors and walls. The HashSet drops any repeated id, and
            // the list keeps the order of picking.
            var filter = new HostSelectionFilter();
            var refs = sel.PickObjects(ObjectType.Element, filter, "Выберите плиты и/или стены (Esc для завершения)");
            var ids = new HashSet<ElementId>();

            // Разово конвертируем ElementId -> Element
            var results = new List<Element>();
            foreach (var r in refs)
            {
                var el = doc.GetElement(r.ElementId);
                if (el != null && ids.Add(el.Id)) // дубликаты защитили через HashSet
                    results.Add(el);
            }
            return results;
        }

        // 2) Ось как проекция направляющего вектора на плоскость хоста: две точки на хосте + проекция вектора v на плоскость хоста.
        public static XYZ PickAxisByTwoClicksOnHost(UIDocument uidoc, ElementId hostId, Plane hostPlane, string promptStart, string promptDir)
        {
            var sel = uidoc.Selection;

            // Фильтр: разрешаем кликать только по нужному хосту
            var filter = new OnlyThisElementFilter(hostId);

            var r1 = sel.PickObject(ObjectType.PointOnElement, filter, promptStart);
            var r2 = sel.PickObject(ObjectType.PointOnElement, filter, promptDir);

            var p0 = r1.GlobalPoint;
            var pDir = r2.GlobalPoint;
            var v = pDir - p0;

            var proj = ProjectVectorOnPlane(v, hostPlane);
            return proj.Normalize();
        }

        // Оси по клику на ребра какого-либо конструктива (без проекции):
        public static XYZ PickAxisOnEdge(UIDocument uidoc, string promptPickEdge, string promptPickDir)
        {
            var sel = uidoc.Selection;
            var doc = uidoc.Document;

            // AnyEdgeFilter allows every element and reference, so any edge in the model can be
            // picked. The edge's end points define the axis line.
            var r = sel.PickObject(ObjectType.Edge, new AnyEdgeFilter(), promptPickEdge);
            var el = doc.GetElement(r.ElementId);
            var geom = el?.GetGeometryObjectFromReference(r) as Edge;
            var c = geom.AsCurve();
            var v0 = c.GetEndPoint(0);
            var v1 = c.GetEndPoint(1);

            // дадим пользователю выбрать, кликнув ближе к первому или второму концу,
            // мы это не контролируем — фиксируем направление «по вторичному клику»
            var rDir = sel.PickPoint(ObjectSnapTypes.Endpoints, promptPickDir);
            var d0 = rDir.DistanceTo(v0);
            var d1 = rDir.DistanceTo(v1);

            // The sign depends on which end the second click is nearer. Nearer v1 gives v0→v1;
            // otherwise, including an exact tie, it gives v1→v0. For example, ends (0,0,0) and
            // (5,0,0) with a click at (4,0,0) give (1,0,0).
            XYZ dir = d1 < d0 ? (v1 - v0) : (v0 - v1);
            return dir.Normalize();
        }

        static XYZ ProjectVectorOnPlane(XYZ v, Plane pl)
        {
            // Subtracts the normal component (v·n)n, which is exact only for a unit normal. For
            // example, v=(1,0,1) on a plane with normal (0,0,1) gives dot 1 and the result
            // (1,0,0).
            double dot = v.DotProduct(pl.Normal);
            return v - pl.Normal.Multiply(dot);
        }

        #endregion

        #region "Заготовки методов выбора осей по клику на ребра + Вторичный клик на доп оси"

        // 4) Две оси по рёбрам (вариант 2 — OnEdges): по рёбрам, произвольные точки второго клика вдоль ребра
        public static AxisPair PickAxisXandY_OnEdges(UIDocument uidoc)
        {
            // Each axis comes from its own edge, and no parallel check is made between X and Y.
            var xx = PickAxisOnEdge(uidoc, "Выберите РЕБРО для оси X", "Щёлкните КОНЕЧНУЮ точку ребра для направления оси X");
            var yy = PickAxisOnEdge(uidoc, "Выберите РЕБРО для оси Y", "Щёлкните КОНЕЧНУЮ точку ребра для направления оси Y");
            return new AxisPair { X = xx, Y = yy };
        }
        #endregion

        #region "Заготовки методов выбора осей вторичным кликом в любом месте + направление"

        // 5) Две оси «двумя кликами в любом месте», затем нормируем на глобальный Z
        public static AxisPair PickAxisXandY(UIDocument uidoc)
        {
            var x = PickAxisByTwoClicks(uidoc, "Кликните НАЧАЛО оси X", "Кликните НАПРАВЛЕНИЕ оси X (вторая точка)");
            var y = PickAxisByTwoClicks(uidoc, "Кликните НАЧАЛО оси Y", "Кликните НАПРАВЛЕНИЕ оси Y (вторая точка)");

            // Both vectors are unit length, so a dot product within 1e-6 of ±1 means they are
            // parallel. Y is then replaced by Z×X, which is X turned 90° counter-clockwise in
            // plan; for example, X=(1,0,0) gives Y=(0,1,0). For a vertical X the cross product
            // vanishes, and the picked Y is kept.
            if (IsAlmostEqualTo(x.DotProduct(y), 1.0, 1e-6) || IsAlmostEqualTo(x.DotProduct(y), -1.0, 1e-6))
            {
                var z = XYZ.BasisZ;
                var cand = z.CrossProduct(x);
                if (cand.GetLength() > 1e-9) y = cand.Normalize();
            }

            return new AxisPair { X = x, Y = y };
        }

        private static XYZ PickAxisByTwoClicks(UIDocument uidoc, string promptStart, string promptDir)
        {
            var sel = uidoc.Selection;
            // Просим SnapTypes.None, чтобы пикнуть где угодно
            var pStart = sel.PickPoint(ObjectSnapTypes.None, promptStart);
            var pEnd = sel.PickPoint(ObjectSnapTypes.None, promptDir);
            return (pEnd - pStart).Normalize();
        }

        #endregion

        /// <summary>
        /// The tolerance is inclusive: a difference exactly equal to tol still counts as equal.
        /// </summary>
        private static bool IsAlmostEqualTo(this double a, double b, double tol) => Math.Abs(a - b) <= tol;

        #region "Класс фильтров"
        private class OnlyThisElementFilter : ISelectionFilter
        {
            private readonly ElementId _id;
            public OnlyThisElementFilter(ElementId id) { _id = id; }
            public bool AllowElement(Element e) => e?.Id == _id;
            public bool AllowReference(Reference r, XYZ p) => r != null && r.ElementId == _id;
        }

        // Локальный фильтр выбора ПЛИТ/СТЕН
        private class HostSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                // Elements without a category are rejected. AllowReference refuses every
                // reference, and PickHostElements picks with ObjectType.Element.
                var cat = e?.Category;
                if (cat == null) return false;
                var catId = cat.Id.ValueToLong();
                return catId == (long)BuiltInCategory.OST_Floors
                    || catId == (long)BuiltInCategory.OST_Walls;
            }
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        // Локальный фильтр ребер
        private class AnyEdgeFilter : ISelectionFilter
        {
            /// <summary>
            /// Accepts everything. The edge restriction comes from ObjectType.Edge in
            /// PickAxisOnEdge.
            /// </summary>
            public bool AllowElement(Element e) => true;
            public bool AllowReference(Reference r, XYZ p) => true;
        }
        #endregion
    }
}
