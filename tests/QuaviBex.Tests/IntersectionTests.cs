/*
 * Checks two things about the intersection command. Run with no runtime context, it stops at its
 * entry check, returns Cancelled with a message and writes no host map file. Its host query
 * returns only the wall, floor and structural column visible in a view.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Intersection;
using Xunit;

namespace QuaviBex.Tests
{
    public class IntersectionTests
    {
        [Fact]
        public void Command_is_refused_at_its_gate_and_writes_no_file()
        {
            // FreshAppData redirects the app-data location before the command runs, so the final
            // File.Exists check looks in a folder that no earlier test could have written to.
            string appData = TestModel.FreshAppData();
            var doc = new Document();
            var uiApp = new UIApplication(doc);
            uiApp.ActiveUIDocument.ActiveView = new View(doc, "План");
            string message = string.Empty;

            var result = new CheckDsOwnershipCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());

            Assert.Equal(Result.Cancelled, result);
            Assert.StartsWith("Plugin runtime context was not provided", message);
            Assert.False(File.Exists(Path.Combine(appData, "QuaviBex_Data", "LIRA_PathReinf", "ds_host_map.csv")));
        }

        [Fact]
        public void Host_elements_are_the_visible_constructions_only()
        {
            var doc = new Document();
            var view = new View(doc, "План");
            var wall = new Wall(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), 0.5, 10);
            var hiddenWall = new Wall(doc, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)), 0.5, 10);
            var floor = new Floor(doc, TestModel.Rect(0, 0, 10, 10, 10), 0.5);
            var column = new FamilyInstance(doc, new FamilySymbol(doc, BuiltInCategory.OST_StructuralColumns, "Колонна", "400x400"), new XYZ(5, 5, 0), 1.3, 1.3, 10);
            new FamilyInstance(doc, new FamilySymbol(doc, BuiltInCategory.OST_GenericModel, "Закладная", "МН1"), new XYZ(2, 2, 0), 0.3, 0.3, 0.3);
            TestModel.AddDirectShape(doc, TestModel.Rect(1, 1, 2, 2, 10));
            // The hidden wall is a real wall like the first one, so its absence from the result
            // comes from the view's hidden state alone, not from its category.
            TestModel.InTransaction(doc, () => view.HideElements(new[] { hiddenWall.Id }));

            var hosts = CheckDsOwnershipCommand.GetHostElementsVisibleInView(doc, view);

            // Ids are sorted by value before comparing, so the check does not depend on the order
            // in which the query returns hosts.
            Assert.Equal(new[] { wall.Id, floor.Id, column.Id }, hosts.Select(h => h.Id).OrderBy(id => id.Value));
        }
    }
}
