using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    /// <summary>
    /// Высотные отметки на верх плит и фундаментов, видимых на виде.
    /// </summary>
    public static class HeightMarkers
    {
        /// <summary>
        /// One spot elevation of the given type on the top face of each slab and foundation of the view, at the
        /// face's centre. Runs inside the caller's transaction; returns the number placed.
        /// </summary>
        public static int PlaceHeightMarkers(Document doc, View view, SpotDimensionType type, Action<string> log)
        {
            if (doc == null || view == null)
                return 0;

            var hosts = new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation }))
                .WhereElementIsNotElementType()
                .ToElements();

            var options = new Options { ComputeReferences = true, View = view };
            int count = 0;
            foreach (var e in hosts)
            {
                // The highest upward face is the top of the element.
                var top = e.get_Geometry(options)?
                    .OfType<Solid>()
                    .SelectMany(s => s.Faces.OfType<PlanarFace>())
                    .Where(f => f.FaceNormal.Z > 0.99 && f.Reference != null)
                    .OrderByDescending(f => f.Origin.Z)
                    .FirstOrDefault();
                if (top == null)
                {
                    log?.Invoke($"Высотная отметка: у элемента {e.Id.ValueToLong()} нет верхней грани.");
                    continue;
                }

                var corners = top.Triangulate().Vertices;
                var centre = new XYZ(corners.Average(p => p.X), corners.Average(p => p.Y), corners.Average(p => p.Z));
                try
                {
                    var spot = doc.Create.NewSpotElevation(view, top.Reference, centre, centre, centre, centre, false);
                    if (type != null && spot.GetTypeId() != type.Id)
                        spot.ChangeTypeId(type.Id);
                    count++;
                    log?.Invoke($"Высотная отметка Id = {spot.Id.ValueToLong()} на элементе {e.Id.ValueToLong()}");
                }
                catch (Exception ex)
                {
                    log?.Invoke($"Высотная отметка на элементе {e.Id.ValueToLong()} не создана: {ex.Message}");
                }
            }
            return count;
        }
    }
}
