/*
 * Builds up to three section views around a structural column: a vertical section through its
 * bounding-box centre, a horizontal cut at mid-height and a horizontal view at the top of its
 * bounding box. Every frame takes its horizontal axis from the column's HandOrientation flattened
 * to the XY plane. SectionBoxFitter then sizes each box from the column's world vertices plus the
 * template offsets. CreateColumnSet makes a view unless its template part is disabled, applies
 * that template afterwards and counts only the views actually created.
 */
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    /// <summary>
    /// Сервис тройных видов по колонне: Боковой / Сечение / Горизонт (у верха).
    /// </summary>
    public static class ColumnViews
    {
        /// <summary>
        /// Feet per millimetre (1 / 304.8), since Revit lengths are in feet.
        /// </summary>
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Создаёт набор видов по колонне. Возвращает фактическое число созданных видов.
        /// </summary>
        public static int CreateColumnSet(Document doc, ElementId sectionTypeId, FamilyInstance column, TripleTemplates tpl, string tag)
        {
            // Bad input returns 0 before anything is created in the document.
            if (doc == null || column == null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            int cnt = 0;
            // Names join the element id, tag and suffix: id 12345 with tag "L1" gives
            // "C12345_L1_Боковой", made unique by CreateNamedSection.
            View vSide = (tpl?.Along?.Enabled ?? true) ? CreateColumnSide(doc, sectionTypeId, column, $"C{column.Id.ValueToLong()}_{tag}_Боковой", tpl?.Along) : null;
            // A template that does not fit is skipped, but the view still counts.
            if (vSide != null) { Utilits.TryApplyTemplate(vSide, tpl?.Along?.TemplateId); cnt++; }
            // The Across slot produces the mid-height horizontal cut, not a vertical section.
            View vCut = (tpl?.Across?.Enabled ?? true) ? CreateColumnPlan(doc, sectionTypeId, column, $"C{column.Id.ValueToLong()}_{tag}_Сечение", tpl?.Across) : null;
            if (vCut != null) { Utilits.TryApplyTemplate(vCut, tpl?.Across?.TemplateId); cnt++; }
            View vTop = (tpl?.Plan?.Enabled ?? true) ? CreateColumnPlanTop(doc, sectionTypeId, column, $"C{column.Id.ValueToLong()}_{tag}_Горизонт", tpl?.Plan) : null;
            if (vTop != null) { Utilits.TryApplyTemplate(vTop, tpl?.Plan?.TemplateId); cnt++; }
            return cnt;
        }

        /// <summary>
        /// Вертикальный разрез через ось колонны: плоскость вдоль HandOrientation, взгляд поперёк.
        /// </summary>
        public static View CreateColumnSide(Document doc, ElementId sectionTypeId, FamilyInstance column, string name, TemplateWithOffsets tpl = null)
        {
            var hand = HorizontalHand(column);

            // X along the hand, Y up and Z = hand × up give a right-handed frame that looks
            // horizontally across the hand direction.
            var A = Transform.Identity;
            A.Origin = Utilits.GetElementCenter(doc, column);
            A.BasisX = hand;
            A.BasisY = XYZ.BasisZ;
            A.BasisZ = hand.CrossProduct(XYZ.BasisZ).Normalize();

            var bb = SectionBoxFitter.BuildBoxFromVertices(
                GeomVerts.GetWorldVertices(column), A, null, null, true, null, null, null, tpl?.Offsets?.ToFeet());
            return Utilits.CreateNamedSection(doc, sectionTypeId, bb, name);
        }

        /// <summary>
        /// Горизонтальное сечение колонны на середине её высоты.
        /// </summary>
        public static View CreateColumnPlan(Document doc, ElementId sectionTypeId, FamilyInstance column, string name, TemplateWithOffsets tpl = null)
        {
            return CreateHorizontal(doc, sectionTypeId, column, Utilits.GetElementCenter(doc, column), name, tpl);
        }

        /// <summary>
        /// Горизонтальный вид у верха колонны.
        /// </summary>
        public static View CreateColumnPlanTop(Document doc, ElementId sectionTypeId, FamilyInstance column, string name, TemplateWithOffsets tpl = null)
        {
            var center = Utilits.GetElementCenter(doc, column);
            var bb = column.get_BoundingBox(null);
            // Without a bounding box the centre is XYZ.Zero as well, so the view sits at height 0.
            double topZ = bb != null ? bb.Max.Z : center.Z;
            return CreateHorizontal(doc, sectionTypeId, column, new XYZ(center.X, center.Y, topZ), name, tpl);
        }

        private static View CreateHorizontal(Document doc, ElementId sectionTypeId, FamilyInstance column, XYZ origin, string name, TemplateWithOffsets tpl)
        {
            // lookDown true makes the frame's Z the world up direction.
            var A = Utilits.BuildPlanFrame(origin, HorizontalHand(column), true);
            // 50 mm asked for in total; SectionBoxFitter raises it to its 600 mm minimum each way.
            var bb = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                GeomVerts.GetWorldVertices(column),
                A,
                SectionBoxFitter.DefaultPadding.X,
                SectionBoxFitter.DefaultPadding.Y,
                50.0 * Mm,
                true,
                tpl?.Offsets?.ToFeet());
            return Utilits.CreateNamedSection(doc, sectionTypeId, bb, name);
        }

        /// <summary>HandOrientation flattened to the XY plane; world X when it is vertical.</summary>
        private static XYZ HorizontalHand(FamilyInstance column)
        {
            var hand = column.HandOrientation;
            var flat = new XYZ(hand.X, hand.Y, 0.0);
            // A vertical or zero hand falls back to world X, which keeps the later cross products
            // non-zero.
            return flat.IsZeroLength() ? XYZ.BasisX : flat.Normalize();
        }
    }
}
