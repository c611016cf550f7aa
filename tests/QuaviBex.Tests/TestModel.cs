using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Xunit;

// Tests share %APPDATA% (XDG_CONFIG_HOME) and the licence contexts, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviBex.Tests
{
    /// <summary>Model-building helpers shared by the tests.</summary>
    internal static class TestModel
    {
        /// <summary>Points %APPDATA% (XDG_CONFIG_HOME on Linux) at a fresh temporary folder and returns it.</summary>
        public static string FreshAppData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quavibex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static XYZ[] Rect(double x0, double y0, double x1, double y1, double z) =>
            new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };

        /// <summary>
        /// A Generic Model DirectShape extruded from a polygon, as 006 makes them; in another category, or
        /// as instance geometry placed by a transform, when asked.
        /// </summary>
        public static DirectShape AddDirectShape(Document doc, IList<XYZ> polygon, XYZ extrusion = null,
            BuiltInCategory category = BuiltInCategory.OST_GenericModel, Transform placed = null)
        {
            return InTransaction(doc, () =>
            {
                var loop = new CurveLoop();
                for (int i = 0; i < polygon.Count; i++)
                    loop.Append(Line.CreateBound(polygon[i], polygon[(i + 1) % polygon.Count]));
                extrusion ??= new XYZ(0, 0, 0.00656168);
                var ds = DirectShape.CreateElement(doc, new ElementId(category));
                GeometryObject solid = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, extrusion, extrusion.GetLength());
                ds.SetShape(new[] { placed == null ? solid : new GeometryInstance(new[] { solid }, placed) });
                return ds;
            });
        }

        /// <summary>A project parameter bound to categories, made as Revit makes it: from a shared parameter file.</summary>
        public static void BindProjectParameter(Document doc, string name, ForgeTypeId spec, params BuiltInCategory[] boundTo)
        {
            var app = new Autodesk.Revit.ApplicationServices.Application { SharedParametersFilename = Path.GetTempFileName() };
            var definition = app.OpenSharedParameterFile().Groups.Create("Tests").Definitions.Create(new ExternalDefinitionCreationOptions(name, spec));
            var categories = app.Create.NewCategorySet();
            foreach (var category in boundTo)
                categories.Insert(Category.GetCategory(doc, category));
            InTransaction(doc, () => doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories), GroupTypeId.Data));
        }

        public static T InTransaction<T>(Document doc, Func<T> action)
        {
            using var t = new Transaction(doc, "test");
            t.Start();
            var result = action();
            t.Commit();
            return result;
        }

        public static void InTransaction(Document doc, Action action) => InTransaction(doc, () => { action(); return 0; });
    }
}
