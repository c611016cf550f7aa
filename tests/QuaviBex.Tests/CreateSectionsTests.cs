/*
 * Runs the view-creation code on an in-memory Revit Document. It makes three sections each for a
 * wall, a column and a beam, a sheet that takes the lowest free number and holds views aligned at
 * its top, and a schedule copy whose string filter is pointed at a new value. It also builds a
 * section box from vertices, reads world vertices of placed geometry, and renames views on a name
 * clash. The constructor seeds every test's document with a section view type and a section
 * template; xUnit builds a new instance, and so a new document, for each test. Model changes run
 * through TestModel.InTransaction, and AssertSections checks each view's crop box against the
 * element's world vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CreateSections;
using Xunit;

namespace QuaviBex.Tests
{
    public class CreateSectionsTests
    {
        /// <summary>
        /// One millimetre in feet, the document's length unit: 304.8 mm per foot, so 400 * Mm is
        /// about 1.312 ft.
        /// </summary>
        private const double Mm = 1 / 304.8;

        private readonly Document _doc = new Document();
        private readonly ElementId _sectionType;
        private readonly View _template;

        public CreateSectionsTests()
        {
            // The section type id and the template created here are what every test's create calls
            // receive.
            _sectionType = new ViewFamilyType(_doc, ViewFamily.Section, "Разрез").Id;
            _template = new View(_doc, "КЖ разрез", ViewType.Section) { IsTemplate = true };
        }

        [Fact]
        public void Wall_gets_three_sections_that_hold_it()
        {
            var level = new Level(_doc, "Уровень 1", 0);
            // A diagonal wall from (0,0,0) to (20,10,0), 0.656 ft (about 200 mm) wide and 10 ft
            // high, on a level at elevation 0.
            var wall = new Wall(_doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 10, 0)), 0.656, 10, level);
            var tpl = new TemplateWithOffsets { TemplateId = _template.Id };
            // The element id goes into the expected view names, so names stay unique per element.
            string id = wall.Id.Value.ToString();

            // All three views are made in one transaction; the along view gets no extra argument,
            // the across view 0 mm extra inside, and the plan a 50 mm total depth.
            var views = InTransaction(() => new[]
            {
                WallViews.CreateWallAlong(_doc, _sectionType, wall, $"W{id}_F_Вдоль", tpl),
                WallViews.CreateWallAcross(_doc, _sectionType, wall, $"W{id}_F_Поперек", tpl, extraInsideMm: 0.0),
                WallViews.CreateWallPlan(_doc, _sectionType, wall, $"W{id}_F_Горизонт", tpl, totalZDepthMm: 50.0)
            });

            AssertSections(views, wall, $"W{id}_F_Вдоль", $"W{id}_F_Поперек", $"W{id}_F_Горизонт");
            // The along view is cut at mid height of the wall (base 0, user height 10).
            Assert.Equal(5.0, views[0].CropBox.Transform.Origin.Z, 9);
        }

        [Fact]
        public void Column_gets_a_side_view_a_cut_and_a_view_at_its_top()
        {
            var symbol = new FamilySymbol(_doc, BuiltInCategory.OST_StructuralColumns, "Колонна", "400x600");
            // A 400 by 600 mm column at (5,5,0), 10 ft high; its cut view is expected at half
            // height (5 ft) and its top view at 10 ft.
            var column = new FamilyInstance(_doc, symbol, new XYZ(5, 5, 0), 400 * Mm, 600 * Mm, 10);
            var tpl = new TemplateWithOffsets { TemplateId = _template.Id };
            string id = column.Id.Value.ToString();

            var views = InTransaction(() => new[]
            {
                ColumnViews.CreateColumnSide(_doc, _sectionType, column, $"C{id}_F_Боковой", tpl),
                ColumnViews.CreateColumnPlan(_doc, _sectionType, column, $"C{id}_F_Сечение", tpl),
                ColumnViews.CreateColumnPlanTop(_doc, _sectionType, column, $"C{id}_F_Горизонт", tpl)
            });

            AssertSections(views, column, $"C{id}_F_Боковой", $"C{id}_F_Сечение", $"C{id}_F_Горизонт");
            // Crop box origins are in world coordinates, so Z is the height of the cut.
            Assert.Equal(5.0, views[1].CropBox.Transform.Origin.Z, 9);
            Assert.Equal(10.0, views[2].CropBox.Transform.Origin.Z, 9);
        }

        [Fact]
        public void Beam_gets_an_along_view_a_cut_and_a_plan()
        {
            var symbol = new FamilySymbol(_doc, BuiltInCategory.OST_StructuralFraming, "Балка", "300x500");
            // A 300 by 500 mm beam running along +Y from (0,0,10) to (0,15,10), 15 ft long.
            var beam = new FamilyInstance(_doc, symbol, Line.CreateBound(new XYZ(0, 0, 10), new XYZ(0, 15, 10)), 300 * Mm, 500 * Mm);
            var tpl = new TemplateWithOffsets { TemplateId = _template.Id };
            string id = beam.Id.Value.ToString();

            // The framing instance must be recognised as beam-like before the beam view functions
            // are used on it.
            Assert.True(Utilits.IsBeamLike(beam));
            var views = InTransaction(() => new[]
            {
                BeamViews.CreateBeamAlong(_doc, _sectionType, beam, $"B{id}_F_Вдоль", tpl),
                BeamViews.CreateBeamCut(_doc, _sectionType, beam, $"B{id}_F_Сечение", tpl, extraPositiveAlongView: 0.0),
                BeamViews.CreateBeamPlan(_doc, _sectionType, beam, $"B{id}_F_Горизонт", tpl, backClearance: 50.0)
            });

            AssertSections(views, beam, $"B{id}_F_Вдоль", $"B{id}_F_Сечение", $"B{id}_F_Горизонт");
            // The cut looks along the beam and reaches its far end.
            Assert.Equal(1.0, Math.Abs(views[1].ViewDirection.Y), 9);
            // 7.5 ft is half of the beam's 15 ft length; the cut's crop box must reach at least
            // that far in view depth.
            Assert.True(views[1].CropBox.Max.Z >= 7.5);
        }

        [Fact]
        public void Sheet_takes_the_lowest_free_number_and_holds_the_views_aligned_at_the_top()
        {
            var titleblock = new FamilySymbol(_doc, BuiltInCategory.OST_TitleBlocks, "Рамка", "А3");
            var wall = new Wall(_doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), 0.656, 10);
            // Numbers handed out in this run are kept here, ignoring case, alongside those already
            // on sheets in the document.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var sheet = InTransaction(() =>
            {
                ViewSheet.Create(_doc, titleblock.Id).SheetNumber = "1";
                ViewSheet.Create(_doc, titleblock.Id).SheetNumber = "3";
                var views = new List<View>
                {
                    WallViews.CreateWallAlong(_doc, _sectionType, wall, "Вдоль"),
                    WallViews.CreateWallAcross(_doc, _sectionType, wall, "Поперек"),
                    WallViews.CreateWallPlan(_doc, _sectionType, wall, "Горизонт")
                };
                string number = SheetUtils.GetMinimalAvailableSheetNumber(_doc, used);
                used.Add(number);
                // ApplySheetParameters takes the window's nested SheetParameterValue, which needs WPF to load.
                return Utilits.CreateSheetWithViewsAligned(_doc, titleblock.Id, views, sheetNumber: number, sheetName: "Стена — Разрезы",
                    sheetWidthMm: 420.0, sheetHeightMm: 297.0, marginMm: 5.0, alignGapMm: 5.0);
            });

            Assert.Equal("2", sheet.SheetNumber);
            Assert.Equal("Стена — Разрезы", sheet.Name);
            var boxes = new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(vp => vp.SheetId == sheet.Id).Select(vp => vp.GetBoxOutline()).ToList();
            Assert.Equal(3, boxes.Count);
            // An A3 sheet is 420 by 297 mm; with a 5 mm margin every viewport top sits at 297 − 5
            // = 292 mm and the leftmost box starts at 5 mm.
            Assert.All(boxes, b => Assert.Equal(292 * Mm, b.MaximumPoint.Y, 9));
            Assert.Equal(5 * Mm, boxes.Min(b => b.MinimumPoint.X), 9);
            Assert.Equal("4", SheetUtils.GetMinimalAvailableSheetNumber(_doc, used.Append("2").ToHashSet()));
        }

        [Fact]
        public void Schedule_copy_gets_its_filter_re_pointed_or_nothing_is_made()
        {
            // The source schedule filters "Марка" by "W1"; "Количество" is given a null value, and
            // the test expects nothing to be made when that field is retargeted.
            var source = new ViewSchedule(_doc, "ВД арматуры", new Dictionary<string, string> { ["Марка"] = "W1", ["Количество"] = null });

            var copy = InTransaction(() => Utilits.DuplicateAndRetargetExistingStringFilter(_doc, "ВД арматуры", "Марка", "W7"));
            var missingSource = InTransaction(() => Utilits.DuplicateAndRetargetExistingStringFilter(_doc, "Нет такой", "Марка", "W7"));
            var missingFilter = InTransaction(() => Utilits.DuplicateAndRetargetExistingStringFilter(_doc, "ВД арматуры", "Количество", "W7"));

            // The copy is a new schedule with the new value, and the source keeps its old one.
            Assert.NotEqual(source.Id, copy.Id);
            Assert.Equal("W7", copy.Definition.GetFilter(0).GetStringValue());
            Assert.Equal("W1", source.Definition.GetFilter(0).GetStringValue());
            Assert.Null(missingSource);
            Assert.Null(missingFilter);
            // Only the source and one copy exist, so both failed calls return null without leaving
            // a schedule behind.
            Assert.Equal(2, new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).GetElementCount());
        }

        [Fact]
        public void Section_box_keeps_its_minimum_half_sizes_adds_the_side_offsets_and_needs_vertices()
        {
            // The vertices span only ±0.1 ft, far under the minimum half size, and the millimetre
            // offsets are converted to feet.
            var verts = new List<XYZ> { new XYZ(-0.1, -0.1, -0.1), new XYZ(0.1, 0.1, 0.1) };
            var offsets = new SectionOffsetSettings { Top = 100, Bottom = 200, Left = 300, Right = 400 }.ToFeet();

            var box = SectionBoxFitter.BuildBoxFromVertices(verts, Transform.Identity, offsets: offsets);

            // The 0.1 ft half sizes are raised to 800 mm, then each side's offset is added: min X
            // −(800+300), max X 800+400, min Y −(800+200), max Y 800+100 mm; e.g. −1100 mm ≈
            // −3.609 ft.
            Assert.Equal(-(800 + 300) * Mm, box.Min.X, 9);
            Assert.Equal((800 + 400) * Mm, box.Max.X, 9);
            Assert.Equal(-(800 + 200) * Mm, box.Min.Y, 9);
            Assert.Equal((800 + 100) * Mm, box.Max.Y, 9);
            Assert.Equal(600 * Mm, box.Max.Z, 9);
            // An empty vertex list cannot give a box and throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => SectionBoxFitter.BuildBoxFromVertices(new List<XYZ>(), Transform.Identity));
        }

        [Fact]
        public void Vertices_of_instance_geometry_are_placed_once()
        {
            // The placement moves the shape 100 ft along X.
            var moved = Transform.Identity;
            moved.Origin = new XYZ(100, 0, 0);
            var shape = TestModel.AddDirectShape(_doc, TestModel.Rect(0, 0, 1, 1, 0), XYZ.BasisZ, placed: moved);

            var points = GeomVerts.GetWorldVertices(shape);

            Assert.NotEmpty(points);
            // The unit rectangle spans x 0..1, so after one placement every vertex lies in
            // 100..101; applying the move twice would give 200..201.
            Assert.All(points, p => Assert.InRange(p.X, 100 - 1e-9, 101 + 1e-9));
        }

        [Fact]
        public void Rename_to_a_taken_name_adds_a_suffix()
        {
            var wall = new Wall(_doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), 0.656, 10);

            var second = InTransaction(() =>
            {
                WallViews.CreateWallAlong(_doc, _sectionType, wall, "W_Вдоль");
                // The second view asks for a name already in use and is given "_1" appended
                // instead.
                return WallViews.CreateWallAlong(_doc, _sectionType, wall, "W_Вдоль");
            });

            Assert.Equal("W_Вдоль_1", second.Name);
        }

        private T InTransaction<T>(Func<T> action) => TestModel.InTransaction(_doc, action);

        /// <summary>Each view is a section named as given, whose box holds the element in view X and Y.</summary>
        private void AssertSections(View[] views, Element element, params string[] names)
        {
            // World vertices of the element, the same helper under test above.
            var points = GeomVerts.GetWorldVertices(element);
            for (int i = 0; i < views.Length; i++)
            {
                // Each result must be a ViewSection whose name matches the name passed in at the
                // same position.
                var section = Assert.IsType<ViewSection>(views[i]);
                Assert.Equal(names[i], section.Name);
                var box = section.CropBox;
                // The crop box Min and Max are in the box's own frame, so the points are brought
                // into it first; only view X and Y are checked, within 1e-9 ft.
                var toLocal = box.Transform.Inverse;
                Assert.All(points.Select(toLocal.OfPoint), p =>
                {
                    Assert.InRange(p.X, box.Min.X - 1e-9, box.Max.X + 1e-9);
                    Assert.InRange(p.Y, box.Min.Y - 1e-9, box.Max.Y + 1e-9);
                });
            }
        }
    }
}
