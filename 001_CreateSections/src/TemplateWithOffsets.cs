/*
 * Holds one view's setting: an enabled flag, a template id (invalid by default) and offsets
 * defaulting to 300 mm.
 */
using Autodesk.Revit.DB;

namespace CreateSections
{
    public class TemplateWithOffsets
    {
        public bool Enabled { get; set; } = true;

        public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;

        public SectionOffsetSettings Offsets { get; set; } = SectionOffsetSettings.CreateDefault();
    }
}
