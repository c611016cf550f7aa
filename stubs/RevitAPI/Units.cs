// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId General => new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    /// <summary>Internal units are feet and square feet, as in Revit.</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<string, double> PerInternalUnit = new Dictionary<string, double>
        {
            [UnitTypeId.Millimeters.TypeId] = 304.8,
            [UnitTypeId.Meters.TypeId] = 0.3048,
            [UnitTypeId.SquareMeters.TypeId] = 0.3048 * 0.3048,
            [UnitTypeId.General.TypeId] = 1.0,
        };

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerInternalUnit[unitTypeId.TypeId];
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerInternalUnit[unitTypeId.TypeId];
    }
}
