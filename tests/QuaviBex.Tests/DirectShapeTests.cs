/*
 * Tests the direct-shape import. It builds polygons in metres from element and coordinate tables
 * in CSV and XLSX, with a warning for each bad row. It also reads reinforcement results from CSV
 * in two text encodings, checks whether polygon points form a plane (failures come with Russian
 * reason strings), and extrudes a polygon into a DirectShape solid of a given category. The theory
 * tests run once per input file variant, reading from the Data folder next to the test binary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitDirectShape;
using Xunit;

namespace QuaviBex.Tests
{
    public class DirectShapeTests
    {
        /// <summary>
        /// Input tables are resolved from the test output folder, so they must be copied there with
        /// the build.
        /// </summary>
        private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        [Theory]
        [InlineData("csv")]
        [InlineData("xlsx")]
        public void Polygons_come_from_the_elements_and_coords_tables_with_warnings_for_bad_rows(string ext)
        {
            var polys = CoordsFromCSV.BuildPolygonsMeters(Data("Elements." + ext), Data("Coords." + ext), out var warnings);

            // Only elements 10 and 11 yield polygons; the first is a 1.5 by 1 m rectangle at z 3.
            Assert.Equal(new[] { 10, 11 }, polys.Select(p => p.Item1));
            Assert.Equal(new[] { (0.0, 0.0, 3.0), (1.5, 0.0, 3.0), (1.5, 1.0, 3.0), (0.0, 1.0, 3.0) },
                polys[0].Item2.Select(p => (p.X, p.Y, p.Z)));
            Assert.Equal(4, polys[1].Item2.Count);
            // The three warnings name a Coords row, element 12 and its nodes, and an Elements row,
            // each with its own prefix.
            Assert.Equal(3, warnings.Count);
            Assert.Contains(warnings, w => w.StartsWith("Coords, строка 8"));
            Assert.Contains(warnings, w => w.StartsWith("Элемент 12: узлы 99"));
            Assert.Contains(warnings, w => w.StartsWith("Elements, строка 5"));
        }

        [Theory]
        [InlineData("Results.csv")]
        [InlineData("Results-1251.csv")]           // saved by Excel on a Russian Windows
        public void Results_are_read_for_both_modes_and_bad_rows_are_warned_about(string file)
        {
            // Results are keyed by element id; both encodings must give the same single element
            // 10.
            var map = RcbResultsCSV.Load(Data(file), out var warnings);

            var rc = Assert.Single(map).Value;
            Assert.Equal(10, map.Keys.Single());
            // A missing AS3 reads as null, while an explicit 0.0 is kept as a value.
            Assert.Equal((7.5, 2.1, (double?)null, 0.0), (rc.Full.AS1.Value, rc.Full.AS2.Value, rc.Full.AS3, rc.Full.AS4.Value));
            Assert.Null(rc.Full.Message);
            // The strength mode carries its own values and message, separate from the full mode.
            Assert.Equal(6.0, rc.Strength.AS1);
            Assert.Equal("Не проходит", rc.Strength.Message);
            Assert.Equal(2, warnings.Count);
        }

        [Fact]
        public void A_plane_needs_three_distinct_points_not_in_a_line_and_all_of_them_on_it()
        {
            var square = new List<XYZ> { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0) };

            // Two points, three collinear points, a point 0.01 ft off the square's plane, and a
            // repeat of the fourth point each fail.
            Assert.False(GeometryHelpers.TryGetPlane(square.Take(2).ToList(), out _, out var few));
            Assert.False(GeometryHelpers.TryGetPlane(new List<XYZ> { XYZ.Zero, new XYZ(1, 1, 1), new XYZ(2, 2, 2) }, out _, out var line));
            Assert.False(GeometryHelpers.TryGetPlane(square.Append(new XYZ(0.5, 0.5, 0.01)).ToList(), out _, out var off));
            Assert.False(GeometryHelpers.TryGetPlane(square.Append(new XYZ(0, 1, 0)).ToList(), out _, out var repeated));
            Assert.True(GeometryHelpers.TryGetPlane(square, out var plane, out _));

            Assert.Equal("меньше трёх точек", few);
            Assert.Equal("точки лежат на одной прямой", line);
            Assert.Contains("вне плоскости", off);
            // Points are counted from 1 in the message, so the repeated fourth point is reported
            // as "4 и 5".
            Assert.Equal("точки 4 и 5 ближе 1 мм", repeated);
            Assert.Equal(1.0, Math.Abs(plane.Normal.Z), 9);
        }

        [Fact]
        public void Extruded_direct_shape_has_the_category_and_the_prism_of_the_polygon()
        {
            var doc = new Document();
            // A vertical 4 by 3 ft rectangle lying in the XZ plane.
            var wallPolygon = new List<XYZ> { new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(4, 0, 3), new XYZ(0, 0, 3) };

            var ds = TestModel.InTransaction(doc, () =>
                GeometryHelpers.CreateDirectShapeExtrudedFromPolygon(doc, wallPolygon, BuiltInCategory.OST_GenericModel, 0.00656168));

            Assert.Equal(BuiltInCategory.OST_GenericModel, ds.Category.BuiltInCategory);
            var solid = Assert.IsType<Solid>(Assert.Single(ds.get_Geometry(new Options())));
            // Volume is the 12 sq ft area times the thickness, and the largest face faces ±Y, so
            // the extrusion runs along the polygon's normal.
            Assert.Equal(12 * 0.00656168, solid.Volume, 9);
            var largest = solid.Faces.Cast<PlanarFace>().OrderByDescending(f => f.Area).First();
            Assert.Equal(1.0, Math.Abs(largest.FaceNormal.Y), 9);
            // The bounding box depth in Y equals the thickness.
            Assert.Equal(0.00656168, ds.get_BoundingBox(null).Max.Y - ds.get_BoundingBox(null).Min.Y, 9);
        }
    }
}
