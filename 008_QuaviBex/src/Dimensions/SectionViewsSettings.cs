/*
 * Keeps the section-view window's choices between sessions. Save writes every public property of
 * the instance to an indented JSON file, and the static Load reads that file back into a new
 * instance. Both use the same per-user FilePath under the roaming application-data folder. The
 * properties are nullable, so a setting that is absent from the file stays null and callers can
 * tell it apart from a stored value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace QuaviBex.Dimensions
{
    /// <summary>
    /// What SectionViewsWindow remembers between runs, as JSON under %APPDATA%\QuaviBex_Data\ViewDesign.
    /// Types are stored by name, since elements do not survive between documents.
    /// </summary>
    public class SectionViewsSettings
    {
        public IList<string>? SelectedCategoryTags { get; set; }
        public double? MinLengthMm { get; set; }
        public string? DimensionTypeName { get; set; }
        public bool AddSetDimensions { get; set; }
        public string? SetDimensionTypeName { get; set; }
        public bool AddRebarTags { get; set; }
        public string? RebarTagTypeName { get; set; }
        public bool AddBreakLines { get; set; }
        public string? BreakLineFamilyName { get; set; }
        public string? RebarShapeIgnoreText { get; set; }
        public bool AddHeightMarkers { get; set; }
        public string? HeightMarkerTypeName { get; set; }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data", "ViewDesign", "SectionViewsSettings.json");

        public void Save()
        {
            // CreateDirectory makes any missing folders on the first save and does nothing when
            // they already exist. Unlike Load, Save lets IO errors reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }

        /// <summary>Null when nothing is stored or the file cannot be read; never throws.</summary>
        public static SectionViewsSettings? Load()
        {
            try
            {
                // A file holding just the JSON literal null also yields null.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<SectionViewsSettings>(File.ReadAllText(FilePath, Encoding.UTF8))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
