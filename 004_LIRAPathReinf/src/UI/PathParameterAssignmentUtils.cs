/*
 * Assigns user-entered text values to parameters of path reinforcement elements.
 * CollectWritableParameterNames gathers the names of writable string, integer and double
 * parameters across the given elements to fill a picker. Apply later resolves each chosen name on
 * one element and writes its value. Both sides share the same name rules: the parameter with id
 * -1154614 is reported as "Раздел", and the preferred names come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.RevitCommon;

namespace LIRA_PathReinf.UI
{
    /// <summary>
    /// One name/value pair; Apply skips it when the name is blank or the value is null.
    /// </summary>
    public sealed class PathParameterAssignment
    {
        public string ParameterName { get; set; }
        public string Value { get; set; }
    }

    internal static class PathParameterAssignmentUtils
    {
        /// <summary>
        /// The order here is the order at the top of the picker, and these names are offered even
        /// when no element has them.
        /// </summary>
        private static readonly string[] PreferredNames = { "Раздел", "Марка", "Комментарии" };

        internal static List<string> CollectWritableParameterNames(IEnumerable<PathReinforcement> prs)
        {
            // Seeding with the preferred names keeps them in the list, and the case-insensitive
            // set keeps a single spelling per name.
            var names = new HashSet<string>(PreferredNames, StringComparer.OrdinalIgnoreCase);
            foreach (var pr in prs ?? Enumerable.Empty<PathReinforcement>())
            {
                foreach (Parameter parameter in pr.Parameters)
                {
                    if (!IsWritableSupportedParameter(parameter)) continue;
                    var name = GetParameterDisplayName(parameter);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    names.Add(name);
                }
            }

            // Sort key: preferred names get their index 0–2 and all others get 3, then ties are
            // sorted alphabetically in the current culture.
            return names
                .OrderBy(PreferredOrder)
                .ThenBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns how many assignments were written; a missing, read-only or unparsable parameter
        /// is skipped without throwing. Revit parameter writes need an open transaction, which this
        /// method does not start.
        /// </summary>
        internal static int Apply(Element element, IEnumerable<PathParameterAssignment> assignments)
        {
            if (element == null || assignments == null) return 0;
            var count = 0;
            foreach (var assignment in assignments)
            {
                if (assignment == null || string.IsNullOrWhiteSpace(assignment.ParameterName) || assignment.Value == null)
                    continue;
                var p = FindWritableParameter(element, assignment.ParameterName);
                if (TrySetParameterValue(p, assignment.Value))
                    count++;
            }

            return count;
        }

        private static int PreferredOrder(string name)
        {
            for (int i = 0; i < PreferredNames.Length; i++)
            {
                if (string.Equals(name, PreferredNames[i], StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return PreferredNames.Length;
        }

        private static Parameter FindWritableParameter(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName)) return null;
            // For "Раздел" or "Partition" the parameter with id -1154614 is tried first, matching
            // the name GetParameterDisplayName gives it.
            if (IsPartitionParameterName(parameterName))
            {
                var builtIn = element.get_Parameter((BuiltInParameter)(-1154614L));
                if (IsWritableSupportedParameter(builtIn)) return builtIn;
            }

            // Otherwise the first writable parameter whose display name matches, ignoring case,
            // wins; LookupParameter is the last resort.
            foreach (Parameter p in element.Parameters)
            {
                if (!IsWritableSupportedParameter(p)) continue;
                if (string.Equals(GetParameterDisplayName(p), parameterName, StringComparison.OrdinalIgnoreCase))
                    return p;
            }

            var byName = element.LookupParameter(parameterName);
            return IsWritableSupportedParameter(byName) ? byName : null;
        }

        private static bool TrySetParameterValue(Parameter p, string value)
        {
            if (p == null || p.IsReadOnly || value == null) return false;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.Set(value);
                    case StorageType.Integer:
                        // The formatted-string setter goes first, so unit-bearing text in the
                        // project format is accepted; if it fails, the value is parsed as a plain
                        // invariant integer such as "12".
                        if (TrySetValueString(p, value)) return true;
                        return int.TryParse(value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var i) && p.Set(i);
                    case StorageType.Double:
                        if (TrySetValueString(p, value)) return true;
                        // Commas become dots, so "1,5" parses as 1.5 under the invariant culture.
                        return double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var d) && p.Set(d);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions are swallowed so that a rejected format falls through to the plain parse.
        /// </summary>
        private static bool TrySetValueString(Parameter p, string value)
        {
            try { return p.SetValueString(value); }
            catch { return false; }
        }

        /// <summary>
        /// Only string, integer and double storage qualify, so ElementId parameters are excluded
        /// from both listing and writing.
        /// </summary>
        private static bool IsWritableSupportedParameter(Parameter p)
        {
            if (p == null || p.IsReadOnly || p.Definition == null) return false;
            return p.StorageType == StorageType.String ||
                   p.StorageType == StorageType.Integer ||
                   p.StorageType == StorageType.Double;
        }

        private static string GetParameterDisplayName(Parameter p)
        {
            if (p == null) return null;
            if (IsPartitionParameter(p)) return "Раздел";
            return p.Definition?.Name;
        }

        /// <summary>
        /// Matches by id, and any exception while reading the id counts as no match.
        /// </summary>
        private static bool IsPartitionParameter(Parameter p)
        {
            try
            {
                return p != null && p.Id != null &&
                       p.Id.ValueToLong() == -1154614L;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPartitionParameterName(string parameterName)
        {
            return string.Equals(parameterName, "Раздел", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(parameterName, "Partition", StringComparison.OrdinalIgnoreCase);
        }
    }
}
