/*
 * Tests the dimension helpers on the fixed section described in the class summary. CollectLines
 * gathers edges of the chosen element kinds together with their geometry references. It then
 * groups them by direction across the view and keeps runs of collinear lines joined over small
 * gaps when they are long enough. BreakLine places break-line detail items where the crop box cuts
 * the model, HeightMarkers puts spot elevations on the slab top, and SectionViewsSettings is saved
 * to and loaded from a JSON file. The constructor builds the model and the section, and each test
 * works on that instance's document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.Dimensions;
using QuaviBex.Geometry;
using Xunit;

namespace QuaviBex.Tests
{
    /// <summary>
    /// A section looking along +Y through a slab (x 0..20, top at 10 ft), two walls under it running along Y at
    /// x = 2 and x = 18, and three vertical bars. The crop box spans x 1..19, z -1..12.
    /// </summary>
    public class DimensionsTests
    {
        private readonly Document _doc = new Document();
        private readonly View _section;
        private readonly Floor _slab;
        private readonly Wall _wall;
        private readonly Rebar _bars;

        public DimensionsTests()
        {
            // A slab over x 0..20 and y 0..10, 0.656 ft thick, with its top at 10 ft.
            _slab = new Floor(_doc, TestModel.Rect(0, 0, 20, 10, 10), 0.656);
            // The wall runs along Y at x = 2 and is 10 − 0.656 = 9.344 ft high, so its top meets
            // the slab underside.
            _wall = new Wall(_doc, Line.CreateBound(new XYZ(2, 0, 0), new XYZ(2, 10, 0)), 0.656, 9.344);
            new Wall(_doc, Line.CreateBound(new XYZ(18, 0, 0), new XYZ(18, 10, 0)), 0.656, 9.344);
            // One rebar element holding three vertical bars at x 4, 6 and 8, at y 5, from z 1 to
            // 9.
            _bars = new Rebar(_doc, new[] { 4.0, 6.0, 8.0 }.Select(x => Line.CreateBound(new XYZ(x, 5, 1), new XYZ(x, 5, 9))).ToList());

            // View X is world X, view Y is world Z, and view Z is X × Z = −Y, so the view looks
            // along +Y.
            var frame = Transform.Identity;
            frame.Origin = new XYZ(10, 5, 0);
            frame.BasisX = XYZ.BasisX;
            frame.BasisY = XYZ.BasisZ;
            frame.BasisZ = XYZ.BasisX.CrossProduct(XYZ.BasisZ);
            var type = new ViewFamilyType(_doc, ViewFamily.Section, "Разрез");
            // With origin (10,5,0), the local box x −9..9 and y −1..12 become world x 1..19 and z
            // −1..12.
            _section = TestModel.InTransaction(_doc, () => ViewSection.CreateSection(_doc, type.Id,
                new BoundingBoxXYZ { Transform = frame, Min = new XYZ(-9, -1, 0), Max = new XYZ(9, 12, 6) }));
        }

        [Fact]
        public void Collected_lines_are_the_chosen_kinds_edges_with_their_references()
        {
            // Slab is not a chosen kind, so no slab edge may appear.
            var kinds = new HashSet<LineSourceKind> { LineSourceKind.Wall, LineSourceKind.Rebar, LineSourceKind.RebarInSystem };

            var items = CollectLines.Collect(_doc, _section, 1.0, kinds, _ => { });

            Assert.DoesNotContain(items, i => i.ElementId == _slab.Id);
            // Each bar line becomes one item, all under the single rebar element's id.
            Assert.Equal(3, items.Count(i => i.SourceKind == LineSourceKind.Rebar && i.ElementId == _bars.Id));
            // A wall's 12 edges less the four 0.656 ft across its width.
            Assert.Equal(8, items.Count(i => i.ElementId == _wall.Id && i.SourceKind == LineSourceKind.Wall));
            // Options with ComputeReferences are needed for edges to carry references that a
            // dimension can be attached to.
            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = _section };
            Assert.All(items, item =>
            {
                var geometry = _doc.GetElement(item.ElementId).get_Geometry(options).ToList();
                var lines = geometry.OfType<Solid>().SelectMany(s => s.Edges.Cast<Edge>()).Select(e => (Line: (Line)e.AsCurve(), e.Reference))
                    .Concat(geometry.OfType<Line>().Select(l => (Line: l, l.Reference)));
                // Each collected line must match, end point for end point, an edge or line of its
                // element that has a non-null reference.
                Assert.Contains(lines, l => l.Reference != null
                    && l.Line.GetEndPoint(0).IsAlmostEqualTo(item.Line.GetEndPoint(0)) && l.Line.GetEndPoint(1).IsAlmostEqualTo(item.Line.GetEndPoint(1)));
            });
        }

        [Fact]
        public void Groups_run_across_their_lines_so_a_dimension_measures_them()
        {
            var items = CollectLines.Collect(_doc, _section, 1.0, new HashSet<LineSourceKind> { LineSourceKind.Wall, LineSourceKind.Slab }, _ => { });
            // The tilted line is nearly vertical in the view; the end-on line runs along Y, the
            // view direction, and so shows only as a point.
            var tilted = new LineItem(_wall.Id, Line.CreateBound(new XYZ(5, 0, 0), new XYZ(5.5, 0, 9)), LineSourceKind.Wall);
            var endOn = new LineItem(_wall.Id, Line.CreateBound(new XYZ(5, 0, 0), new XYZ(5, 9, 0)), LineSourceKind.Wall);

            var groups = CollectLines.GroupByDirection(items.Append(tilted).Append(endOn).ToList(), _section, 10.0);

            // The tilted line joins the vertical group, and the end-on line falls into no group.
            Assert.Equal(2, groups.Count);
            var vertical = groups.Single(g => g.Items.Contains(tilted));
            Assert.DoesNotContain(groups, g => g.Items.Contains(endOn));
            Assert.All(vertical.Items.Where(i => i != tilted), i => Assert.Equal(1.0, Math.Abs(i.Line.Direction.Z), 9));
            // The vertical lines' group runs along X, across them, which is the direction a
            // dimension needs to measure between them.
            Assert.Equal(1.0, Math.Abs(vertical.Dir3D.X), 9);
        }

        [Fact]
        public void Runs_of_collinear_lines_across_small_gaps_are_kept_when_long_enough()
        {
            // Builds a wall line in the plane y = 0 from the given x and z coordinates.
            LineItem Item(double x0, double z0, double x1, double z1) =>
                new LineItem(_wall.Id, Line.CreateBound(new XYZ(x0, 0, z0), new XYZ(x1, 0, z1)), LineSourceKind.Wall);
            var joined = new[] { Item(0, 0, 6, 0), Item(6.5, 0, 11, 0) };   // 11 ft across a 0.5 ft gap
            var apart = new[] { Item(0, 3, 6, 3), Item(8, 3, 12, 3) };      // a 2 ft gap: two short runs
            var crossing = Item(3, -2, 3, 9);                               // 11 ft on its own
            // A 20 ft line along the view direction, which must be dropped however long it is.
            var endOn = new LineItem(_wall.Id, Line.CreateBound(new XYZ(1, 0, 1), new XYZ(1, 20, 1)), LineSourceKind.Wall);

            // With a 10 ft minimum: the joined run (11 ft) and the crossing line (11 ft) stay,
            // while the 6 ft and 4 ft runs and the end-on line go.
            var kept = CollectLines.FilterByGapAndLength(joined.Concat(apart).Append(crossing).Append(endOn).ToList(), _section, 10.0);

            Assert.Equal(joined.Append(crossing).ToHashSet(), kept.ToHashSet());
        }

        [Fact]
        public void Break_lines_mark_where_the_crop_box_cuts_the_constructions()
        {
            // Only a detail component family with this name exists.
            new FamilySymbol(_doc, BuiltInCategory.OST_DetailComponents, "ADSK_Обрыв_Линия", "Обрыв");

            // The crop box edges at x 1 and 19 cut the slab (x 0..20), so two break lines are
            // placed; a family name that is not found places none.
            int placed = BreakLine.PlaceBreakLines(_doc, _section, "ADSK_Обрыв_Линия", _ => { });
            int missing = BreakLine.PlaceBreakLines(_doc, _section, "Нет такого", _ => { });

            Assert.Equal(2, placed);
            Assert.Equal(0, missing);
            var lines = new FilteredElementCollector(_doc, _section.Id).OfCategory(BuiltInCategory.OST_DetailComponents)
                .Select(e => ((LocationCurve)e.Location).Curve).ToList();
            Assert.Equal(new[] { 1.0, 19.0 }, lines.Select(c => c.GetEndPoint(0).X).OrderBy(x => x));
            // Each break line is as long as the slab is thick, 0.656 ft.
            Assert.All(lines, c => Assert.Equal(0.656, c.Length, 9));
        }

        [Fact]
        public void Height_markers_go_on_the_top_of_the_slab()
        {
            // A second spot dimension type exists so the check below shows that the type passed in
            // is the one used.
            var type = new SpotDimensionType(_doc, "Отметка");
            new SpotDimensionType(_doc, "Другая");

            int placed = TestModel.InTransaction(_doc, () => HeightMarkers.PlaceHeightMarkers(_doc, _section, type, _ => { }));

            Assert.Equal(1, placed);
            var spot = new FilteredElementCollector(_doc, _section.Id).OfClass(typeof(SpotDimension)).Cast<SpotDimension>().Single();
            // One marker is placed, at 10 ft (the slab top), referencing the slab.
            Assert.Equal(10.0, spot.Origin.Z, 9);
            Assert.Equal(_slab.Id, spot.Reference.ElementId);
            Assert.Equal(type.Id, spot.GetTypeId());
        }

        [Fact]
        public void Dialog_settings_are_saved_and_loaded_and_nothing_stored_reads_as_null()
        {
            // A fresh app data folder holds no settings file, so Load returns null.
            string appData = TestModel.FreshAppData();
            Assert.Null(SectionViewsSettings.Load());

            new SectionViewsSettings { SelectedCategoryTags = new List<string> { "Wall", "Beam" }, MinLengthMm = 25.5, AddHeightMarkers = true, HeightMarkerTypeName = "Отметка" }.Save();
            var loaded = SectionViewsSettings.Load();

            Assert.Equal(new[] { "Wall", "Beam" }, loaded.SelectedCategoryTags);
            Assert.Equal(25.5, loaded.MinLengthMm);
            Assert.True(loaded.AddHeightMarkers);
            Assert.Equal("Отметка", loaded.HeightMarkerTypeName);
            // A corrupt settings file also loads as null rather than throwing.
            File.WriteAllText(Path.Combine(appData, "QuaviBex_Data", "ViewDesign", "SectionViewsSettings.json"), "{ broken");
            Assert.Null(SectionViewsSettings.Load());
        }
    }
}
