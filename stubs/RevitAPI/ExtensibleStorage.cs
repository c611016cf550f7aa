// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// The stand-in keeps no extensible storage: no schema is registered, and entities are empty.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private Schema() { }

        /// <summary>Null: no schema is registered in the stand-in's session.</summary>
        public static Schema Lookup(Guid guid) => null;

        public Field GetField(string fieldName) => null;
    }

    public class Field
    {
        private Field() { }
    }

    public class Entity
    {
        internal Entity() { }
        public bool IsValid() => false;
        public FieldType Get<FieldType>(Field field, ForgeTypeId unitTypeId) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
    }
}
