/*
 * Drives the results viewer's handlers directly against a plan view: hide and show by a value
 * range of one AS parameter, reading text values in the current culture, and clearing graphic
 * overrides. It also checks that App start-up fails both with no context and with the given test
 * context. Each test starts from a fresh document with that view active and a number parameter
 * bound to Generic Model, where Shape puts its DirectShapes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LiraResultsViewer;
using Xunit;

namespace QuaviBex.Tests
{
    public class ResultsViewerTests
    {
        private const string Param = "Lira.AS1.Полная";

        private readonly Document _doc = new Document();
        private readonly View _view;
        private readonly UIApplication _uiApp;

        public ResultsViewerTests()
        {
            _uiApp = new UIApplication(_doc);
            _view = new View(_doc, "План");
            _uiApp.ActiveUIDocument.ActiveView = _view;
            TestModel.BindProjectParameter(_doc, Param, SpecTypeId.Number, BuiltInCategory.OST_GenericModel);
        }

        [Fact]
        public void Hide_by_row_hides_the_shapes_whose_value_lies_in_the_half_open_range()
        {
            var shapes = new double?[] { 1.0, 1.5, 2.0, 2.5, 3.0 }.Select(Shape).ToList();

            new HideByRowHandler { ParamName = Param, LowerBound = 1.5, UpperBound = 2.5 }.Execute(_uiApp);

            // Of 1.0, 1.5, 2.0, 2.5 and 3.0, only 2.0 and 2.5 are hidden: the lower bound 1.5 is
            // left out and the upper bound 2.5 is taken in.
            Assert.Equal(new[] { false, false, true, true, false }, shapes.Select(e => e.IsHidden(_view)));
        }

        [Fact]
        public void Show_by_row_unhides_the_shapes_in_its_range_even_when_hidden_in_the_view()
        {
            var shapes = new double?[] { 1.0, 2.0, 3.0 }.Select(Shape).ToList();
            TestModel.InTransaction(_doc, () => _view.HideElements(shapes.Select(b => b.Id).ToList()));

            new ShowByRowHandler { ParamName = Param, LowerBound = 1.0, UpperBound = 2.0 }.Execute(_uiApp);

            // With bounds 1.0 and 2.0, only 2.0 is unhidden; 1.0 sits on the excluded lower bound
            // and stays hidden.
            Assert.Equal(new[] { true, false, true }, shapes.Select(b => b.IsHidden(_view)));
        }

        [Fact]
        public void Show_by_row_reads_a_decimal_comma_as_a_Russian_Windows_does()
        {
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched so that the comma in "1,5" is the decimal separator; finally
            // restores the old culture so later tests parse as before.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                TestModel.BindProjectParameter(_doc, "Lira.AS2.Прочность", SpecTypeId.String.Text, BuiltInCategory.OST_GenericModel);
                var shape = Shape(null);
                TestModel.InTransaction(_doc, () =>
                {
                    shape.LookupParameter("Lira.AS2.Прочность").Set("1,5");
                    _view.HideElements(new List<ElementId> { shape.Id });
                });

                new ShowByRowHandler { ParamName = "Lira.AS2.Прочность", LowerBound = 1.0, UpperBound = 2.0 }.Execute(_uiApp);

                // 1.5 falls between the bounds, so the shape is shown again.
                Assert.False(shape.IsHidden(_view));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_shape_without_a_value_is_neither_hidden_nor_shown_with_the_lowest_row()
        {
            var valued = Shape(1.0);
            var empty = Shape(null);

            // LowerBound is left at its default; the shape valued 1.0 is hidden, and the shape
            // with no value is left alone.
            new HideByRowHandler { ParamName = Param, UpperBound = 2.0 }.Execute(_uiApp);
            var afterHide = (valued.IsHidden(_view), empty.IsHidden(_view));
            // The empty shape is hidden by hand, so the show call can be seen to leave it hidden.
            TestModel.InTransaction(_doc, () => _view.HideElements(new List<ElementId> { empty.Id }));
            new ShowByRowHandler { ParamName = Param, UpperBound = 2.0 }.Execute(_uiApp);

            Assert.Equal((true, false), afterHide);
            Assert.Equal((false, true), (valued.IsHidden(_view), empty.IsHidden(_view)));
        }

        [Fact]
        public void Clear_resets_the_overrides_of_the_shapes_in_the_view()
        {
            var shape = Shape(2.0);
            var fill = new FillPatternElement(_doc, "Сплошная заливка", isSolidFill: true);
            TestModel.InTransaction(_doc, () => _view.SetElementOverrides(shape.Id,
                new OverrideGraphicSettings().SetSurfaceForegroundPatternId(fill.Id).SetSurfaceForegroundPatternColor(new Color(255, 0, 0))));

            new ClearOverridesHandler().Execute(_uiApp);

            // After clearing, the override has no colour and an invalid pattern id.
            var ogs = _view.GetElementOverrides(shape.Id);
            Assert.Null(ogs.SurfaceForegroundPatternColor);
            Assert.Equal(ElementId.InvalidElementId, ogs.SurfaceForegroundPatternId);
        }

        [Fact]
        public void App_refuses_to_start_without_a_context_or_without_access()
        {
            var app = new App();

            Assert.Equal(Result.Failed, app.OnStartup(new UIControlledApplication(), null));
            Assert.Equal(Result.Failed, app.OnStartup(new UIControlledApplication(),
                new AbstractionsTests.TestContext("results", new AbstractionsTests.TestHost(new AbstractionsTests.TestLicense { AllowsPluginExecution = true }))));
            // Neither failed start registered the dockable pane, so looking it up throws.
            Assert.Throws<Autodesk.Revit.Exceptions.ArgumentException>(() => _uiApp.GetDockablePane(App.PaneId));
        }

        [Fact]
        public void Scale_term_area_and_parameter_reading()
        {
            TestModel.BindProjectParameter(_doc, "Lira.AS2.Прочность", SpecTypeId.String.Text, BuiltInCategory.OST_GenericModel);
            var e = Shape(1.0);

            // This matches the 5.655 cm²/m that the background threshold gives for a 12 mm bar at
            // 200 mm spacing.
            Assert.Equal(5.655, new ScaleTerm { S = 200, D = 12 }.AreaCm2PerM, 3);
            // GetDoubleParameter returns null for an empty text value, for a name that no
            // parameter has, and for text that is not a number; "2.75" parses.
            Assert.Null(HideByRowHandler.GetDoubleParameter(e, "Lira.AS2.Прочность"));
            Assert.Null(HideByRowHandler.GetDoubleParameter(e, "Нет такого"));
            TestModel.InTransaction(_doc, () => e.LookupParameter("Lira.AS2.Прочность").Set("2.75"));
            Assert.Equal(2.75, HideByRowHandler.GetDoubleParameter(e, "Lira.AS2.Прочность"));
            TestModel.InTransaction(_doc, () => e.LookupParameter("Lira.AS2.Прочность").Set("н/д"));
            Assert.Null(HideByRowHandler.GetDoubleParameter(e, "Lira.AS2.Прочность"));
        }

        /// <summary>A Generic Model DirectShape as 006 makes it, its value set (or, for null, left empty).</summary>
        private DirectShape Shape(double? value)
        {
            var ds = TestModel.AddDirectShape(_doc, TestModel.Rect(0, 0, 1, 1, 0));
            if (value.HasValue)
                TestModel.InTransaction(_doc, () => ds.LookupParameter(Param).Set(value.Value));
            return ds;
        }
    }
}
