// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    /// <summary>What a view draws differently for one element: its surface pattern and that pattern's colour.</summary>
    public class OverrideGraphicSettings
    {
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; }

        /// <summary>
        /// The visible flag is ignored in this stub and nothing records it, unlike Revit, where the
        /// settings keep it and can hide the surface pattern.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        /// <summary>
        /// Transparency is discarded without a range check in this stub, unlike Revit, which keeps
        /// the value and rejects anything outside 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) => this;
    }

    public class FillPattern
    {
        internal FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        public FillPatternElement(Document document, string name, bool isSolidFill) : base(document, BuiltInCategory.INVALID, name)
        {
            _pattern = new FillPattern(isSolidFill);
        }

        public FillPattern GetFillPattern() => _pattern;
    }

    public partial class View
    {
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.EnsureModifiable();
            Overrides.TryGetValue(elementId, out var old);
            Overrides[elementId] = overrideGraphicSettings;
            Document.OnRollBack(() => { if (old == null) Overrides.Remove(elementId); else Overrides[elementId] = old; });
        }

        /// <summary>The element's overrides in this view; blank settings when it has none.</summary>
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            Overrides.TryGetValue(elementId, out var ogs) ? ogs : new OverrideGraphicSettings();
    }
}
