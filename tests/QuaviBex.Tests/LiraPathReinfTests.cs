/*
 * Exercises the path-reinforcement workflow against an in-memory model built anew for each test: a
 * 40 by 10 ft slab at +10 ft, bar types of 10, 12 and 16 mm, and the number and text parameters
 * the cells carry. Cell makes 1 m squares with AS values set directly and appends their ids to
 * ds_host_map.csv under the slab. FindPatches reads them back, assigns hosts from that file,
 * filters by the background threshold and groups them. Placement, anchorage-aware placement and
 * recolouring run on those patches, while settings, CSV parsing, zone choice and length rounding
 * are checked on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LIRA_PathReinf;
using LIRA_PathReinf.Models;
using LIRA_PathReinf.UI;
using Xunit;

namespace QuaviBex.Tests
{
    /// <summary>
    /// A 200 mm slab at +10 ft with LIRA cells (2 mm DirectShapes) carrying AS1 (bottom X) results, hosted on it
    /// through ds_host_map.csv, as 006 and 002 leave them.
    /// </summary>
    public class LiraPathReinfTests
    {
        /// <summary>
        /// Feet per millimetre: Revit stores lengths in feet, so 200 * Mm is about 0.656 ft, and a
        /// length divided by Mm reads back in millimetres.
        /// </summary>
        private const double Mm = 1 / 304.8;

        private readonly string _dataDir;
        private readonly Document _doc = new Document();
        private readonly View _view;
        private readonly Floor _slab;
        /// <summary>
        /// Axes are fixed to global X and Y so most tests need no picking; picking the axes is
        /// checked separately in Hosts_and_axes_are_picked_on_the_hosts_edges_and_Esc_cancels.
        /// </summary>
        private readonly AxisPair _axes = new AxisPair { X = XYZ.BasisX, Y = XYZ.BasisY };
        /// <summary>
        /// A default UiState has LowX and TopY both on, which Exactly_one_zone_must_be_chosen shows
        /// is refused, so TopY is cleared here to leave bottom X as the only zone.
        /// </summary>
        private readonly UiState _vm = new UiState { LowX = true, TopY = false };

        public LiraPathReinfTests()
        {
            // xUnit builds a new instance per test, so each test gets its own app-data folder,
            // where ds_host_map.csv and ScaleForResult.json start out absent.
            _dataDir = Path.Combine(TestModel.FreshAppData(), "QuaviBex_Data", "LIRA_PathReinf");
            Directory.CreateDirectory(_dataDir);
            _view = new View(_doc, "План");
            // CollectDsOnActiveView is given only the document, so FindPatches depends on this
            // view being made the active one here.
            new UIApplication(_doc).ActiveUIDocument.ActiveView = _view;
            // The outline lies at z = 10 ft and the slab is 200 mm thick; Cell places its squares
            // 100 mm below 10 ft, at the slab's mid-plane.
            _slab = new Floor(_doc, TestModel.Rect(0, 0, 40, 10, 10), 200 * Mm);
            // Bar types are named by diameter, each diameter converted from millimetres to feet.
            foreach (var d in new[] { 10, 12, 16 })
                new RebarBarType(_doc, "Ø" + d, d * Mm);
            // The four AS parameters are numbers bound to Generic Model, the category
            // AddDirectShape uses by default, so every cell can carry them.
            foreach (var name in new[] { "Lira.AS1.Полная", "Lira.AS2.Полная", "Lira.AS3.Полная", "Lira.AS4.Полная" })
                TestModel.BindProjectParameter(_doc, name, SpecTypeId.Number, BuiltInCategory.OST_GenericModel);
            // Coordinates are text: one X;Y;Z point per line, in metres, as Cell writes them.
            TestModel.BindProjectParameter(_doc, "Lira.Координаты", SpecTypeId.String.Text, BuiltInCategory.OST_GenericModel);
        }

        [Fact]
        public void Slab_is_read_as_a_horizontal_host_with_its_outline_and_thickness()
        {
            var host = GeometryHelpers.ReadHostConstruct(_doc, _slab);
            var wall = GeometryHelpers.ReadHostConstruct(_doc, new Wall(_doc, Line.CreateBound(XYZ.Zero, new XYZ(0, 20, 0)), 250 * Mm, 10));

            Assert.Equal(HostKind.Slab, host.Kind);
            Assert.Equal(200, host.ThicknessMm, 6);
            // A slab's plane is horizontal with its normal straight up, and it lies at z = 10, the
            // height the floor's outline was given.
            Assert.Equal(1.0, host.Plane.Normal.Z, 9);
            Assert.Equal(10.0, host.Plane.Origin.Z, 9);
            // One outer loop with no holes; the rectangle gives it four points.
            Assert.Equal(4, Assert.Single(host.OuterWithHoles).Count());
            Assert.Equal(HostKind.Wall, wall.Kind);
            Assert.Equal(250, wall.ThicknessMm, 6);
            // A wall's plane is vertical, so its normal has no Z part.
            Assert.Equal(0.0, wall.Plane.Normal.Z, 9);
            // A level is neither slab nor wall and reads as null instead of throwing.
            Assert.Null(GeometryHelpers.ReadHostConstruct(_doc, new Level(_doc, "Уровень 2", 20)));
            // Faces in another order: a floor's side face level with its top comes first; a wall's end face comes first.
            var slabFirstSide = TestModel.AddDirectShape(_doc, new[] { new XYZ(0, 30, 10), new XYZ(0, 30, 9), new XYZ(4, 30, 9), new XYZ(4, 30, 10) },
                new XYZ(0, 5, 0), BuiltInCategory.OST_Floors);
            var wallFirstEnd = TestModel.AddDirectShape(_doc, new[] { new XYZ(0, 40.4, 0), new XYZ(0, 40, 0), new XYZ(20, 40, 0), new XYZ(20, 40.4, 0) },
                new XYZ(0, 0, 10), BuiltInCategory.OST_Walls);
            // This shape spans x 0 to 4, y 30 to 35 and z 9 to 10; even with its side face listed
            // first, the plane found is the horizontal one.
            Assert.Equal(1.0, GeometryHelpers.ReadHostConstruct(_doc, slabFirstSide).Plane.Normal.Z, 9);
            // This wall is 20 ft along X, 0.4 ft across Y and 10 ft high. The plane found is the
            // long face, not the end face at x = 0, and Abs accepts a normal along either +Y or
            // −Y.
            Assert.Equal(1.0, Math.Abs(GeometryHelpers.ReadHostConstruct(_doc, wallFirstEnd).Plane.Normal.Y), 9);
        }

        [Fact]
        public void Shapes_read_an_empty_text_area_as_zero_and_instance_vertices_once()
        {
            var doc = new Document();
            // AS1 is bound as text here, not as a number, and left empty; reading it must give 0
            // rather than fail.
            TestModel.BindProjectParameter(doc, "Lira.AS1.Полная", SpecTypeId.String.Text, BuiltInCategory.OST_GenericModel);
            var moved = Transform.Identity;
            // The solid is wrapped in a GeometryInstance moved 100 ft along X, so its vertices
            // come out right only if that transform is applied exactly once.
            moved.Origin = new XYZ(100, 0, 0);
            var ds = TestModel.AddDirectShape(doc, TestModel.Rect(0, 0, 1, 1, 0), XYZ.BasisZ, placed: moved);

            var info = Assert.Single(DsHelpers.ReadDsAsParameters(doc, new[] { ds }));
            DsHelpers.ReadAsParametersForOne(doc, info);

            Assert.Equal(0.0, info.AS1_Full);
            // The unit square at x 0 to 1, moved by 100, gives X between 100 and 101; a second
            // application of the transform would push X to 200 or more.
            Assert.All(DsHelpers.GetDsVertices(ds), p => Assert.InRange(p.X, 100 - 1e-9, 101 + 1e-9));
        }

        [Fact]
        public void Cells_on_a_wall_along_X_run_along_it_and_stay_apart()
        {
            // The wall runs along X at y = 20, is 250 mm thick and 10 ft high.
            var wall = new Wall(_doc, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(40, 20, 0)), 250 * Mm, 10);
            // Two 2000 by 1000 mm cells lie in the wall's plane y = 20, starting 18 ft apart, each
            // with 2 mm of thickness along Y.
            var cells = new[] { 2.0, 20.0 }.Select(x => TestModel.AddDirectShape(_doc,
                new[] { new XYZ(x, 20, 1), new XYZ(x + 2000 * Mm, 20, 1), new XYZ(x + 2000 * Mm, 20, 1 + 1000 * Mm), new XYZ(x, 20, 1 + 1000 * Mm) },
                new XYZ(0, 2 * Mm, 0))).ToList();
            // Only the first cell gets coordinate text, two opposite corners in metres; the second
            // has none, and both must still come out the same.
            TestModel.InTransaction(_doc, () => cells[0].LookupParameter("Lira.Координаты").Set(string.Join("\n",
                new[] { new XYZ(2, 20, 1), new XYZ(2 + 2000 * Mm, 20, 1 + 1000 * Mm) }.Select(p => FormattableString.Invariant($"{p.X * 0.3048};{p.Y * 0.3048};{p.Z * 0.3048}")))));
            var infos = DsHelpers.ReadDsAsParameters(_doc, cells);
            var host = GeometryHelpers.ReadHostConstruct(_doc, wall);
            infos.ForEach(d => d.Host = host);

            var buckets = DsHelpers.BucketByDominantDirection(infos, true, false, false, true);
            // A 10 mm tolerance against a gap of more than 10 ft keeps the two cells in separate
            // patches.
            var patches = DsPatchGrouping.BuildPatches(buckets, 10);

            // On a wall along X, both cells are bucketed by X, and the Y bucket exists but stays
            // empty.
            Assert.Equal(2, buckets.Single(b => b.Key.Direction == "X").Value.Count);
            Assert.Empty(buckets.Single(b => b.Key.Direction == "Y").Value);
            Assert.Equal(2, patches.Count);
            // Each patch is one cell: 2000 mm × 1000 mm = 2 m².
            Assert.All(patches, p => Assert.Equal(2.0, p.ApproxAreaM2, 2));
        }

        [Fact]
        public void Cells_above_the_background_on_chosen_hosts_form_patches()
        {
            var a = Cell(2, 10);
            var b = Cell(3.3, 8);               // 10 mm from a: the same patch
            var far = Cell(20, 9);
            Cell(30, 4);                        // below Ø12/200 (5.65 cm²/m)
            // This cell is left out of ds_host_map.csv, so it gets no host and FindPatches drops
            // it before filtering, even though its AS1 of 12 is high.
            var unmapped = Cell(25, 12, mapped: false);

            var patches = FindPatches();

            // Of the four mapped cells, the one with AS1 4 is under the threshold. That leaves one
            // patch of a and b, and one of far alone.
            Assert.Equal(new[] { 1, 2 }, patches.Select(p => p.Members.Count).OrderBy(n => n));
            Assert.Equal(new[] { a.Id, b.Id }, patches.Single(p => p.Members.Count == 2).Members.Select(m => m.Id));
            Assert.Equal(far.Id, patches.Single(p => p.Members.Count == 1).Members[0].Id);
            // With only LowX chosen, every patch is keyed to the X direction.
            Assert.All(patches, p => Assert.Equal("X", p.Key.Direction));
            Assert.DoesNotContain(patches.SelectMany(p => p.Members), m => m.Id == unmapped.Id);
        }

        [Fact]
        public void Placed_path_reinforcement_carries_its_parameters_and_counts_as_existing_next_time()
        {
            Cell(2, 10);
            Cell(20, 9);
            // This cell has AS1 0 but AS3 9; the placedY count of 1 shows it is picked up only
            // once bottom Y is chosen.
            Cell(34, 0, as3: 9);
            // The placer is handed _vm before any placement, and the later flag changes are made
            // on this same _vm.
            PathReinPlacer.SetVm(_vm);

            int placed = PathReinPlacer.PlaceForPatches(_doc, FindPatches(), _vm, _axes, _ => { });
            // The second run over the same patches places nothing, because the bars from the first
            // run count as existing cover.
            int again = PathReinPlacer.PlaceForPatches(_doc, FindPatches(), _vm, _axes, _ => { });
            _vm.LowX = false;
            _vm.LowY = true;                    // bottom Y: the path is flipped, its bars lie on the other side
            int placedY = PathReinPlacer.PlaceForPatches(_doc, FindPatches(), _vm, _axes, _ => { });
            int againY = PathReinPlacer.PlaceForPatches(_doc, FindPatches(), _vm, _axes, _ => { });

            // Bottom X places 2 (cells at 2 and 20), then 0 on repeat; bottom Y places 1 for the
            // AS3 cell, then 0 on repeat.
            Assert.Equal((2, 0, 1, 0), (placed, again, placedY, againY));
            // Paths whose partition is "низ Y доп" come from the bottom Y run and are filtered
            // out, leaving the two bottom X paths.
            var prs = new FilteredElementCollector(_doc).OfClass(typeof(PathReinforcement)).Cast<PathReinforcement>()
                .Where(pr => pr.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).AsString() != "низ Y доп").ToList();
            Assert.Equal(2, prs.Count);
            Assert.All(prs, pr =>
            {
                Assert.Equal(200 * Mm, pr.get_Parameter(BuiltInParameter.PATH_REIN_SPACING).AsDouble(), 9);
                double lengthMm = pr.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1).AsDouble() / Mm;
                // The stored length in feet is converted back to millimetres and rounded, and it
                // must be one of the ten listed lengths.
                Assert.Contains((int)Math.Round(lengthMm), new[] { 1170, 1300, 1460, 1670, 1950, 2340, 2920, 3900, 5850, 11700 });
                Assert.Equal("низ X доп", pr.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).AsString());
                // Each path is hosted on the slab that the cells were mapped to.
                Assert.Equal(_slab.Id, pr.get_Parameter(BuiltInParameter.HOST_ID_PARAM).AsElementId());
            });
        }

        [Fact]
        public void New_dop_places_for_what_anchored_bars_of_its_zone_do_not_cover()
        {
            // Both cells also carry AS3, so they come up again once bottom Y is chosen.
            Cell(2, 10, as3: 10);
            Cell(20, 9, as3: 9);
            var logged = new List<string>();

            // The first run places one path per patch, two in all, which prsAfterFirst confirms in
            // the model.
            int first = PlaceWithAncher.Run(_doc, _vm, _view, new List<HostConstruct> { Host() }, _axes, logged.Add);
            int prsAfterFirst = PathReinforcements();
            int second = PlaceWithAncher.Run(_doc, _vm, _view, new List<HostConstruct> { Host() }, _axes, logged.Add);
            _vm.LowX = false;
            _vm.LowY = true;                    // the bottom X bars do not count for bottom Y
            // The count ends at 4, so the second bottom X run added nothing, and the coverage
            // message logged once comes from that run.
            PlaceWithAncher.Run(_doc, _vm, _view, new List<HostConstruct> { Host() }, _axes, logged.Add);

            Assert.Equal(2, first);
            Assert.Equal(2, prsAfterFirst);
            Assert.Equal(2, second);
            Assert.Single(logged, "Все DS перекрыты существующими допами с учётом анкеровки.");
            Assert.Equal(4, PathReinforcements());
        }

        [Fact]
        public void Hosts_and_axes_are_picked_on_the_hosts_edges_and_Esc_cancels()
        {
            var wall = new Wall(_doc, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(10, 20, 0)), 250 * Mm, 10);
            var uidoc = new UIApplication(_doc).ActiveUIDocument;
            // Slab, wall, slab again and a cell are queued; the result keeps the slab and the wall
            // once each, in pick order, and drops the cell.
            uidoc.Selection.QueuePick(new List<Reference> { new Reference(_slab), new Reference(wall), new Reference(_slab), new Reference(Cell(2, 10)) });

            var hosts = SelectionHelpers.PickHostElements(uidoc).Select(h => GeometryHelpers.ReadHostConstruct(_doc, h)).ToList();
            uidoc.Selection.QueuePick(_slab, new XYZ(5, 0.3, 10));     // X: two clicks near the edge y = 0
            uidoc.Selection.QueuePick(_slab, new XYZ(25, 0.1, 10));
            uidoc.Selection.QueuePick(_slab, new XYZ(39.8, 9, 10));    // Y: towards −Y along the edge x = 40
            uidoc.Selection.QueuePick(_slab, new XYZ(39.9, 1, 10));
            // Each axis comes from a pair of clicks near one edge, pointing from the first click
            // to the second. X goes from x = 5 to x = 25, so it comes out as +X.
            var axes = SelectionHelpers.PickAxisXandY_OnSelectedHostsEdges(uidoc, hosts);
            // With only one click queued, the next call ends in OperationCanceledException, the
            // exception an Esc during picking raises.
            uidoc.Selection.QueuePick(_slab, new XYZ(5, 0.3, 10));

            Assert.Equal(new[] { _slab.Id, wall.Id }, hosts.Select(h => h.Id));
            Assert.True(axes.X.IsAlmostEqualTo(XYZ.BasisX));
            Assert.True(axes.Y.IsAlmostEqualTo(XYZ.BasisY.Negate()));
            Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => SelectionHelpers.PickAxisXandY_OnSelectedHostsEdges(uidoc, hosts));
        }

        [Fact]
        public void Paint_colours_cells_by_what_the_added_bars_leave_uncovered()
        {
            new FillPatternElement(_doc, "Сплошная заливка", isSolidFill: true);
            // Scale rows rise in area (3, 5.65, 12, in cm²/m), with an overflow row last; heavy's
            // 40 lies past 12 and takes the overflow colour.
            File.WriteAllText(Path.Combine(_dataDir, "ScaleForResult.json"),
                "{ \"Rows\": [ { \"Area\": 3, \"A\": 255, \"R\": 0, \"G\": 0, \"B\": 250, \"IsOverflow\": false }," +
                " { \"Area\": 5.65, \"A\": 255, \"R\": 0, \"G\": 200, \"B\": 0, \"IsOverflow\": false }," +
                " { \"Area\": 12, \"A\": 255, \"R\": 250, \"G\": 250, \"B\": 0, \"IsOverflow\": false }," +
                " { \"Area\": 0, \"A\": 255, \"R\": 250, \"G\": 0, \"B\": 0, \"IsOverflow\": true } ] }");
            var reinforced = Cell(2, 10);
            var bare = Cell(20, 11);
            var heavy = Cell(30, 40);
            // Only bare gets an element number, so its log line can name it as 1003.
            TestModel.BindProjectParameter(_doc, "Lira.№ Элемента", SpecTypeId.Number, BuiltInCategory.OST_GenericModel);
            TestModel.InTransaction(_doc, () => bare.LookupParameter("Lira.№ Элемента").Set(1003.0));
            PathReinPlacer.SetVm(_vm);
            // Only the patch holding reinforced gets bars, so bare and heavy have nothing placed
            // over them.
            PathReinPlacer.PlaceForPatches(_doc, FindPatches().Where(p => p.Members.Any(m => m.Id == reinforced.Id)).ToList(), _vm, _axes, _ => { });
            var logged = new List<string>();

            // All three cells are coloured, whether bars cover them or not.
            int coloured = Recolors.Run(_doc, _view, _vm, new List<HostConstruct> { Host() }, _axes, logged.Add);

            Assert.Equal(3, coloured);
            Assert.Contains("1003: Над элементом нет ни одного допа", logged);
            Assert.Equal((0, 0, 250), Colour(reinforced));   // 10 within the mesh's 5.65 and Ø12/200's 5.65: background
            Assert.Equal((250, 250, 0), Colour(bare));       // 11, no bars over it
            Assert.Equal((250, 0, 0), Colour(heavy));        // past the last row
        }

        [Fact]
        public void Settings_are_saved_and_read_back_and_axes_survive_other_saves()
        {
            // Nothing has been saved in this fresh folder yet, so Load gives null rather than
            // default settings.
            Assert.Null(SettingsManager.Load());

            // Axes are upserted before Save; the last two asserts show that Save, writing the
            // other fields, keeps them.
            SettingsManager.UpsertAxes("1;0;0", "0;1;0");
            SettingsManager.Save(new UserSettings { BackgroundDiameterMm = 14, BackgroundSpacingMm = 150, AnchorageCsv = "500", TopY = true });
            var loaded = SettingsManager.Load();

            Assert.Equal(14, loaded.BackgroundDiameterMm);
            Assert.Equal(150, loaded.BackgroundSpacingMm);
            Assert.Equal("500", loaded.AnchorageCsv);
            Assert.True(loaded.TopY);
            Assert.Equal("1;0;0", loaded.AxisX);
            Assert.Equal("0;1;0", loaded.AxisY);
        }

        [Fact]
        public void Exactly_one_zone_must_be_chosen()
        {
            var log = new List<string>();

            Assert.False(ExistingPrUtils.TrySelectSingleModeFromVm(new UiState { LowX = false, TopY = false }, log.Add, out _, out _));
            // The defaults have both LowX and TopY on, so they are refused too.
            Assert.False(ExistingPrUtils.TrySelectSingleModeFromVm(new UiState(), log.Add, out _, out _));
            Assert.True(ExistingPrUtils.TrySelectSingleModeFromVm(new UiState { LowX = false }, log.Add, out var dir, out var lvl));

            // With only TopY left on, the mode comes back as direction Y and the top level.
            Assert.Equal(("Y", "Верх"), (dir, lvl));
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void Background_threshold_is_the_bar_area_per_metre()
        {
            // A 12 mm bar has area π·144/4 ≈ 113.1 mm². At 200 mm spacing that is 5 bars per
            // metre, 565.5 mm², or 5.655 cm²/m.
            Assert.Equal(5.655, ReinforcementMath.BackgroundThresholdCm2PerM(12, 200), 3);
            // A zero spacing still yields a finite value: π·100/4·10 ≈ 785.4, the value the same
            // formula gives at 1 mm spacing.
            Assert.Equal(Math.PI * 100 / 4 * 10, ReinforcementMath.BackgroundThresholdCm2PerM(10, 0), 9);
        }

        [Fact]
        public void Host_map_skips_its_header_and_bad_lines_and_the_last_row_wins()
        {
            // Traced: the header is skipped, "abc" is not a number, "102" has no host and the
            // blank line is empty. A comma and a tab both work as separators. The later "101;11"
            // replaces 7, and the eleven-digit id is not kept.
            File.WriteAllText(Path.Combine(_dataDir, "ds_host_map.csv"),
                "DS_Id;Host_Id\n101;7\nabc;8\n102\n\n103,9\n104\t10\n101;11\n99999999999;12\n");

            var map = DsHelpers.HostAssignment.LoadDsHostMapFromCsv();

            Assert.Equal(new Dictionary<long, long> { [101] = 11, [103] = 9, [104] = 10 }, map);
        }

        [Fact]
        public void Bar_length_rounds_up_to_the_next_preferred_length()
        {
            // 2350 mm rounds up to 2500, the smallest listed length not below it; ';', ',' and
            // spaces all separate, and list order does not matter.
            Assert.Equal(2500 * Mm, ExistingPrUtils.RoundUpToPreferredFt(2350 * Mm, "3000; 2000, 2500"), 9);
            // An exact match is kept as it is.
            Assert.Equal(2000 * Mm, ExistingPrUtils.RoundUpToPreferredFt(2000 * Mm, "2000,2500"), 9);
            // Above every listed length, the result is the largest one, 2500.
            Assert.Equal(2500 * Mm, ExistingPrUtils.RoundUpToPreferredFt(4000 * Mm, "2000,2500"), 9);
            // A list with no readable length leaves the length unchanged.
            Assert.Equal(4000 * Mm, ExistingPrUtils.RoundUpToPreferredFt(4000 * Mm, "x"), 9);
        }

        /// <summary>A 1 m square cell at the slab's mid-plane, its AS1 (and AS3) in cm²/m, listed in ds_host_map.csv under the slab.</summary>
        private DirectShape Cell(double x, double as1, bool mapped = true, double as3 = 0)
        {
            // One metre in feet, about 3.281 ft.
            double side = 1000 * Mm;
            // The slab's mid-plane: its 10 ft outline height less half of 200 mm.
            double z = 10 - 100 * Mm;
            // AddDirectShape extrudes the square by its default 0.00656168 ft, which is 2 mm,
            // along Z.
            var ds = TestModel.AddDirectShape(_doc, TestModel.Rect(x, 2, x + side, 2 + side, z));
            TestModel.InTransaction(_doc, () =>
            {
                ds.LookupParameter("Lira.AS1.Полная").Set(as1);
                ds.LookupParameter("Lira.AS3.Полная").Set(as3);
                // Corners go out in metres (feet × 0.3048), one X;Y;Z per line, formatted with the
                // invariant culture so a decimal point is used in every culture.
                ds.LookupParameter("Lira.Координаты").Set(string.Join("\n",
                    TestModel.Rect(x, 2, x + side, 2 + side, z).Select(p => FormattableString.Invariant($"{p.X * 0.3048};{p.Y * 0.3048};{p.Z * 0.3048}"))));
            });
            if (mapped)
            {
                string path = Path.Combine(_dataDir, "ds_host_map.csv");
                // The header is written only when the file is new, so all cells of one test share
                // one map, and a later line for the same id would win.
                if (!File.Exists(path)) File.WriteAllText(path, "DS_Id;Host_Id\n");
                // Raw id values: the DirectShape's first, then the slab's.
                File.AppendAllText(path, ds.Id.Value + ";" + _slab.Id.Value + "\n");
            }
            return ds;
        }

        private HostConstruct Host() => GeometryHelpers.ReadHostConstruct(_doc, _slab);

        /// <summary>The patches as «Анализ пятен» finds them.</summary>
        private List<DsPatch> FindPatches()
        {
            // Runs the analysis steps in order: read the AS values of the active view's cells,
            // assign hosts from the map, drop unhosted cells, keep those above the background
            // threshold for the chosen zones, and group them within ToleranceMm.
            var list = DsHelpers.ReadDsAsParameters(_doc, GeometryHelpers.CollectDsOnActiveView(_doc));
            DsHelpers.HostAssignment.AssignDsToHostsFromCsv(list, new List<HostConstruct> { Host() });
            double thr = ReinforcementMath.BackgroundThresholdCm2PerM(_vm.BackgroundDiameterMm, _vm.BackgroundSpacingMm);
            var exceeding = DsHelpers.FilterExceeding(list.Where(d => d.Host != null).ToList(), thr, _vm.LowX, _vm.LowY, _vm.TopX, _vm.TopY);
            return DsPatchGrouping.BuildPatches(exceeding, _vm.ToleranceMm);
        }

        /// <summary>
        /// Counts every path reinforcement in the document, whatever its partition.
        /// </summary>
        private int PathReinforcements() => new FilteredElementCollector(_doc).OfClass(typeof(PathReinforcement)).GetElementCount();

        private (int, int, int) Colour(Element e)
        {
            // Reads the colour that the view override gives the element's surface foreground
            // pattern.
            var c = _view.GetElementOverrides(e.Id).SurfaceForegroundPatternColor;
            return (c.Red, c.Green, c.Blue);
        }
    }
}
