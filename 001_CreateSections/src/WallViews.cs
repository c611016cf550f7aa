using System;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    /// <summary>
    /// Сервис тройных видов по стене: Вдоль / Поперёк / Горизонт.
    /// </summary>
    public static class WallViews
    {
        /// <summary>
        /// One millimetre in feet, the internal length unit of the Revit API; 300 mm becomes about
        /// 0.984 ft.
        /// </summary>
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Создаёт в выбранном типе разрезов набор видов по стене: Вдоль/Поперёк/Горизонт.
        /// Возвращает фактическое число созданных видов.
        /// </summary>
        public static int CreateWallSet(Document doc, ElementId sectionTypeId, Wall wall, TripleTemplates tpl, string tag)
        {
            if (doc == null || wall == null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            // Counts only views actually created; a disabled or failed view adds nothing.
            int cnt = 0;
            // A null tpl, or a null entry in it, still creates that view, with no template applied.
            View vAlong  = (tpl?.Along?.Enabled  ?? true) ? CreateWallAlong(doc, sectionTypeId, wall, $"W{wall.Id.ValueToLong()}_{tag}_Вдоль", tpl?.Along)  : null;
            if (vAlong != null) { Utilits.TryApplyTemplate(vAlong,  tpl?.Along?.TemplateId);  cnt++; }
            View vAcross = (tpl?.Across?.Enabled ?? true) ? CreateWallAcross(doc, sectionTypeId, wall, $"W{wall.Id.ValueToLong()}_{tag}_Поперек", tpl?.Across, 0) : null;
            if (vAcross != null) { Utilits.TryApplyTemplate(vAcross, tpl?.Across?.TemplateId); cnt++; }
            // The horizontal view is 50 mm deep in total.
            View vPlan   = (tpl?.Plan?.Enabled   ?? true) ? CreateWallPlan(doc, sectionTypeId, wall, $"W{wall.Id.ValueToLong()}_{tag}_Горизонт", tpl?.Plan, 50.0) : null;
            if (vPlan != null)   { Utilits.TryApplyTemplate(vPlan,   tpl?.Plan?.TemplateId);   cnt++; }
            return cnt;
        }

        #region Wall — Along / Across / Plan

        public static View CreateWallAlong(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null)
        {
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dirLine))
                return null;

            // 1) высота осевой линии: середина между уровнями стены
            double midZ = GetWallMidZ(doc, wall);

            var midPt = new XYZ(mid.X, mid.Y, midZ);

            // Касательная к оси
            XYZ tangent = dirLine;

            // СТРОИМ ТРАНСФОРМ В ПЛОСКОСТИ ОСИ:
            // базис-Y = мировой Z (окно разреза вертикально), базис-X = касательная к оси
            var A = Transform.Identity;
            A.Origin = midPt;
            A.BasisX = tangent; // смотрим вдоль оси
            A.BasisY = XYZ.BasisZ; // вертикаль вида
            // Tangent × world Z gives a horizontal normal, so the cut plane contains the wall axis
            // and the view looks at the wall face.
            A.BasisZ = tangent.CrossProduct(XYZ.BasisZ).Normalize();

            // Бокс строится по вершинам ТЕЛА стены (а не по координатам оси) в локале плоскости
            var bb = SectionBoxFitter.BuildBoxFromVertices(
                GeomVerts.GetWorldVertices(wall),
                A,
                null,
                null,
                true,
                null,
                null,
                null,
                tpl?.Offsets?.ToFeet()
            );

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs != null) Utilits.TryRenameSafe(doc, vs, name);
            return vs;
        }

        public static View CreateWallAcross(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null,
            double extraInsideMm = 0)
        {
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dirLine))
                return null;

            // Горизонталь для просмотра «поперёк» = {касательная × Z}
            var xyUp = XYZ.BasisZ;
            // Horizontal direction perpendicular to the wall axis; it becomes the width of the
            // crosswise view.
            var viewHorz = dirLine.CrossProduct(xyUp).Normalize();

            // 1) высота оси
            double midZ = GetWallMidZ(doc, wall);

            var midPt = new XYZ(mid.X, mid.Y, midZ);

            // Трансформ ПОПЕРЕЧНОГО разреза:
            // BasisX = горизонталь поперёк стены, BasisY = мировой Z, BasisZ = нормаль секущей плоскости
            var A = Transform.Identity;
            A.Origin = midPt;
            A.BasisX = viewHorz;
            A.BasisY = xyUp;
            // This normal is parallel to the axis again, so the view's depth runs along the wall.
            A.BasisZ = viewHorz.CrossProduct(xyUp).Normalize();

            // Нужна полудлина оси, чтобы построить бокс «на полную длину стены»
            var axLoc = wall.Location as LocationCurve;
            // This dereference is reached only after TryGetAxisMidAndTangentWall has confirmed a
            // LocationCurve.
            var axisCrv = axLoc.Curve;
            // Half the view depth: the farther axis endpoint measured along the view normal from
            // the mid point.
            double halfAlong = HalfAlongFromMid(axisCrv, A);

            // Extra depth in mm, converted to feet and added to the half depth.
            double extra = extraInsideMm * Mm;

            // отступы DefaultPadding/MinHalfSizes и пр. уже в футах
            var bb = SectionBoxFitter.BuildBoxFromVertices(
                GeomVerts.GetWorldVertices(wall),
                A,
                new XYZ(SectionBoxFitter.DefaultPadding.X, SectionBoxFitter.DefaultPadding.Y, 0.0),
                new XYZ(SectionBoxFitter.MinHalfSizes.X, SectionBoxFitter.MinHalfSizes.Y, 0.0),
                true,
                null,
                0.0,
                halfAlong + extra,
                tpl?.Offsets?.ToFeet()
            );

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs != null) Utilits.TryRenameSafe(doc, vs, name);
            return vs;
        }

        public static View CreateWallPlan(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null,
            double totalZDepthMm = 50)
        {
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dirLine))
                return null;

            double midZ = GetWallMidZ(doc, wall);
            var midPt = new XYZ(mid.X, mid.Y, midZ);

            // Horizontal frame around the wall mid point, oriented by the axis tangent.
            var A = Utilits.BuildPlanFrame(midPt, dirLine, true);
            var vs = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                GeomVerts.GetWorldVertices(wall),
                A,
                SectionBoxFitter.DefaultPadding.X,
                SectionBoxFitter.DefaultPadding.Y,
                totalZDepthMm * Mm,
                true,
                tpl?.Offsets?.ToFeet()
            );

            var created = ViewSection.CreateSection(doc, sectionTypeId, vs);

            if (created != null)
                Utilits.TryRenameSafe(doc, created, name);

            return created;
        }

        #endregion

        #region Geometry helpers

        /// <summary>Середина и касательная оси стены (для горизонтальных разрезов и ориентации фрейма).</summary>
        private static bool TryGetAxisMidAndTangentWall(Wall w, out XYZ mid, out XYZ dir)
        {
            mid = XYZ.Zero;
            dir = XYZ.BasisX;

            var lc = w.Location as LocationCurve;
            if (lc == null || lc.Curve == null)
                return false;

            var c = lc.Curve;
            // Normalized parameter 0.5 is the geometric middle of the axis for both lines and
            // arcs.
            mid = c.Evaluate(0.5, true);

            // Попробуем сначала дифференциальную касательную
            try
            {
                var d = c.ComputeDerivatives(0.5, true).BasisX.Normalize();
                dir = d;
            }
            catch
            {
                // Fallback when the derivative fails: only a straight line has a usable direction.
                if (c is Line ln)
                    dir = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
                else
                    return false;
            }

            // Горизонтализуем в плоскости Z — иначе ориентация может «запрокинуться»
            if (Math.Abs(dir.Z) > 1e-6)
            {
                var d = new XYZ(dir.X, dir.Y, 0.0);
                dir = d.Normalize();
            }

            // A vertical tangent projects to zero length; then the wall is rejected.
            return dir.GetLength() > 0.0;
        }

        /// <summary>
        /// Средняя «мировая» высота стены по данным БИМ-параметров (база/верх/офсеты).
        /// Параметры: WALL_BASE_CONSTRAINT, WALL_HEIGHT_TYPE, WALL_BASE_OFFSET, WALL_TOP_OFFSET.
        /// </summary>
        private static double GetWallMidZ(Document doc, Wall w)
        {
            // Параметры через встроенные имена, чтобы не тянуть локализацию:
            // WALL_BASE_CONSTRAINT, WALL_HEIGHT_TYPE, WALL_BASE_OFFSET, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM
            var pBase = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            var pTop = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            var pBaseOff = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            var pTopOff = w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);

            ElementId idBase = pBase != null ? pBase.AsElementId() : ElementId.InvalidElementId;
            ElementId idTop = pTop != null ? pTop.AsElementId() : ElementId.InvalidElementId;
            double offBase = pBaseOff != null ? pBaseOff.AsDouble() : 0.0;
            double offTop = pTopOff != null ? pTopOff.AsDouble() : 0.0;

            // Если в стене пользовательская высота (WALL_USER_HEIGHT_PARAM) и не привязана к уровню —
            // берём базу уровнем базы и высоту = база + user height
            var pUser = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);

            // A user height applies only when the top is not bound to a level; the top offset is
            // then ignored.
            if (pUser != null && pUser.AsDouble() > 1e-6 && (idTop == null || idTop == ElementId.InvalidElementId))
            {
                double zB = (idBase != null && idBase != ElementId.InvalidElementId ? (doc.GetElement(idBase) as Level)?.Elevation ?? 0.0 : 0.0) + offBase;
                double zT = zB + pUser.AsDouble();
                return 0.5 * (zB + zT);
            }

            // Нормальный путь: база/топ — уровни, плюс отдельные офсеты
            double z0 = (idBase != null && idBase != ElementId.InvalidElementId ? (doc.GetElement(idBase) as Level)?.Elevation ?? 0.0 : 0.0) + offBase;
            // A missing top level falls back to the base height z0, so only the top offset
            // remains.
            double z1 = ((idTop != null && idTop != ElementId.InvalidElementId ? (doc.GetElement(idTop) as Level)?.Elevation ?? z0 : z0) + offTop);

            // Zero height means the parameters give no usable top.
            if (Math.Abs(z1 - z0) < 1e-9)
            {
                // нет корректной высоты — запасной путь через габариты элемента
                var p = Utilits.GetElementCenter(doc, w);

                // The element centre at the origin is treated as missing data. Otherwise the top
                // is mirrored about the centre, so z0 = 0 and centre 5 give z1 = 10.
                if (!p.IsAlmostEqualTo(XYZ.Zero))
                    z1 = p.Z * 2 - z0;
            }

            return 0.5 * (z0 + z1);
        }

        /// <summary>
        /// Полудлина оси в плоскости поперечного разреза.
        /// Берём размах по локальной оси Z фрейма (ось стены в этой плоскости => горизонталь).
        /// </summary>
        private static double HalfAlongFromMid(Curve axis, Transform frame)
        {
            // Endpoints are moved into frame space; the local Z component is their distance along
            // the view normal.
            var inv = frame.Inverse;
            var p0 = inv.OfPoint(axis.GetEndPoint(0));
            var p1 = inv.OfPoint(axis.GetEndPoint(1));
            return Math.Max(Math.Abs(p0.Z), Math.Abs(p1.Z));
        }

        #endregion
    }
}
