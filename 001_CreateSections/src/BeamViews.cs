using System;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    /// <summary>
    /// Сервис тройных видов по балке: Вдоль / Сечение / Горизонт, как WallViews для стены.
    /// </summary>
    public static class BeamViews
    {
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Создаёт набор видов по балке. Возвращает фактическое число созданных видов.
        /// </summary>
        public static int CreateBeamSet(Document doc, ElementId sectionTypeId, FamilyInstance beam, TripleTemplates tpl, string tag)
        {
            if (doc == null || beam == null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            int cnt = 0;
            View vAlong = (tpl?.Along?.Enabled ?? true) ? CreateBeamAlong(doc, sectionTypeId, beam, $"B{beam.Id.ValueToLong()}_{tag}_Вдоль", tpl?.Along) : null;
            if (vAlong != null) { Utilits.TryApplyTemplate(vAlong, tpl?.Along?.TemplateId); cnt++; }
            View vCut = (tpl?.Across?.Enabled ?? true) ? CreateBeamCut(doc, sectionTypeId, beam, $"B{beam.Id.ValueToLong()}_{tag}_Сечение", tpl?.Across, 0) : null;
            if (vCut != null) { Utilits.TryApplyTemplate(vCut, tpl?.Across?.TemplateId); cnt++; }
            View vPlan = (tpl?.Plan?.Enabled ?? true) ? CreateBeamPlan(doc, sectionTypeId, beam, $"B{beam.Id.ValueToLong()}_{tag}_Горизонт", tpl?.Plan, 50.0) : null;
            if (vPlan != null) { Utilits.TryApplyTemplate(vPlan, tpl?.Plan?.TemplateId); cnt++; }
            return cnt;
        }

        /// <summary>
        /// Разрез в вертикальной плоскости оси балки.
        /// </summary>
        public static View CreateBeamAlong(Document doc, ElementId sectionTypeId, FamilyInstance beam, string name, TemplateWithOffsets tpl = null)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var mid, out var dir, out _))
                return null;

            var A = Transform.Identity;
            A.Origin = mid;
            A.BasisX = dir;
            A.BasisY = XYZ.BasisZ;
            A.BasisZ = dir.CrossProduct(XYZ.BasisZ).Normalize();

            var bb = SectionBoxFitter.BuildBoxFromVertices(
                GeomVerts.GetWorldVertices(beam), A, null, null, true, null, null, null, tpl?.Offsets?.ToFeet());
            return Utilits.CreateNamedSection(doc, sectionTypeId, bb, name);
        }

        /// <summary>
        /// Поперечное сечение в середине балки; глубина вида — до дальнего конца оси плюс extraPositiveAlongView мм.
        /// </summary>
        public static View CreateBeamCut(Document doc, ElementId sectionTypeId, FamilyInstance beam, string name, TemplateWithOffsets tpl = null, double extraPositiveAlongView = 0)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var mid, out var dir, out var axis))
                return null;

            var viewHorz = dir.CrossProduct(XYZ.BasisZ).Normalize();
            var A = Transform.Identity;
            A.Origin = mid;
            A.BasisX = viewHorz;
            A.BasisY = XYZ.BasisZ;
            A.BasisZ = viewHorz.CrossProduct(XYZ.BasisZ).Normalize();

            // Half the view depth: the farther axis endpoint along the view normal, as for the wall.
            var inv = A.Inverse;
            double halfAlong = Math.Max(Math.Abs(inv.OfPoint(axis.GetEndPoint(0)).Z), Math.Abs(inv.OfPoint(axis.GetEndPoint(1)).Z));

            var bb = SectionBoxFitter.BuildBoxFromVertices(
                GeomVerts.GetWorldVertices(beam),
                A,
                new XYZ(SectionBoxFitter.DefaultPadding.X, SectionBoxFitter.DefaultPadding.Y, 0.0),
                new XYZ(SectionBoxFitter.MinHalfSizes.X, SectionBoxFitter.MinHalfSizes.Y, 0.0),
                true,
                null,
                0.0,
                halfAlong + extraPositiveAlongView * Mm,
                tpl?.Offsets?.ToFeet());
            return Utilits.CreateNamedSection(doc, sectionTypeId, bb, name);
        }

        /// <summary>
        /// Горизонтальный вид на середине высоты балки; глубина backClearance мм, но не меньше 600 мм в каждую сторону (SectionBoxFitter).
        /// </summary>
        public static View CreateBeamPlan(Document doc, ElementId sectionTypeId, FamilyInstance beam, string name, TemplateWithOffsets tpl = null, double backClearance = 50)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var mid, out var dir, out _))
                return null;

            var A = Utilits.BuildPlanFrame(mid, dir, true);
            var bb = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                GeomVerts.GetWorldVertices(beam),
                A,
                SectionBoxFitter.DefaultPadding.X,
                SectionBoxFitter.DefaultPadding.Y,
                backClearance * Mm,
                true,
                tpl?.Offsets?.ToFeet());
            return Utilits.CreateNamedSection(doc, sectionTypeId, bb, name);
        }

        /// <summary>
        /// Середина оси балки на высоте центра её габарита и горизонтальная касательная.
        /// </summary>
        private static bool TryGetAxisMidAndTangentBeam(Document doc, FamilyInstance beam, out XYZ mid, out XYZ dir, out Curve axis)
        {
            mid = XYZ.Zero;
            dir = XYZ.BasisX;
            axis = (beam?.Location as LocationCurve)?.Curve;
            if (axis == null)
                return false;

            var m = axis.Evaluate(0.5, true);
            mid = new XYZ(m.X, m.Y, Utilits.GetElementCenter(doc, beam).Z);

            var d = axis.GetEndPoint(1) - axis.GetEndPoint(0);
            dir = new XYZ(d.X, d.Y, 0.0).Normalize();
            // A vertical axis has no horizontal direction.
            return !dir.IsZeroLength();
        }
    }
}
