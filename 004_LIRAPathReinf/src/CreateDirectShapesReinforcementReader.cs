/*
 * Reads a map of names to numbers stored on a Revit element through extensible storage and returns
 * a filtered, case-insensitive copy. TryRead returns false without an error when the schema,
 * entity or data are absent. It sets error only when the field is missing or the API throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace LIRA_PathReinf
{
    internal static class CreateDirectShapesReinforcementReader
    {
        private static readonly Guid ReinforcementSchemaGuid = new("337e9871-84cd-4fd3-90bf-e7a4daa2534c");
        private const string ValuesFieldName = "Values";

        /// <summary>
        /// Succeeds only when at least one usable pair remains, and values stays null on every
        /// false return.
        /// </summary>
        internal static bool TryRead(Element element, out IReadOnlyDictionary<string, double> values, out string error)
        {
            values = null;
            error = null;
            if (element == null) return false;
            try
            {
                var schema = Schema.Lookup(ReinforcementSchemaGuid);
                if (schema == null) return false;
                var entity = element.GetEntity(schema);
                if (!entity.IsValid()) return false;
                var field = schema.GetField(ValuesFieldName);
                if (field == null)
                {
                    error = "в схеме CreateDirectShapes отсутствует поле Values";
                    return false;
                }
                var raw = entity.Get<IDictionary<string, double>>(field, UnitTypeId.General);
                if (raw == null || raw.Count == 0) return false;
                // Keys that differ only by case merge into one entry, and the value enumerated
                // later wins; blank keys and NaN or infinite values are dropped, so
                // {"a":1,"A":2,"b":NaN} yields {"a":2}.
                var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in raw)
                {
                    if (string.IsNullOrWhiteSpace(p.Key)) continue;
                    if (double.IsNaN(p.Value) || double.IsInfinity(p.Value)) continue;
                    dict[p.Key] = p.Value;
                }
                // If every entry was filtered out, this counts as no data rather than an error.
                if (dict.Count == 0) return false;
                values = dict;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
