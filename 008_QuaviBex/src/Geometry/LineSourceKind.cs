/*
 * Enumerates the structural Revit element kinds, walls through rebar, as named values.
 */
using Autodesk.Revit.DB;

namespace QuaviBex.Geometry { 
    public enum LineSourceKind
    {
        Wall,
        Column,
        Beam,
        Slab,
        Foundation,
        Rebar,
        RebarInSystem
    }
}
