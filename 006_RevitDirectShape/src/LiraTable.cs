using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace RevitDirectShape
{
    /// <summary>
    /// Reads a LIRA table from CSV or from the first sheet of an .xlsx: the first row is the header and is
    /// skipped; each further non-empty row comes back as its cells' text. CSV cells are split on ';' (or a tab,
    /// or ',' when the line has neither); a CSV file is read as UTF-8, or as Windows-1251 when it is not valid UTF-8.
    /// </summary>
    internal static class LiraTable
    {
        public static List<(int Line, string[] Cells)> ReadRows(string path)
        {
            var rows = new List<(int, string[])>();
            // Code page 1251 below and ExcelDataReader's fallback 1252 come in .NET only through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                int line = 0;
                while (reader.Read())
                {
                    line++;
                    var cells = Enumerable.Range(0, reader.FieldCount)
                        .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty)
                        .ToArray();
                    if (line > 1 && cells.Any(c => c.Trim().Length > 0)) rows.Add((line, cells));
                }
                return rows;
            }

            // UTF-8 when the file is valid UTF-8, else code page 1251, as Excel saves CSV on a Russian Windows.
            var bytes = File.ReadAllBytes(path);
            string content;
            try { content = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { content = Encoding.GetEncoding(1251).GetString(bytes); }
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length; i++)
            {
                var text = lines[i];
                if (string.IsNullOrWhiteSpace(text)) continue;
                char sep = text.Contains(';') ? ';' : text.Contains('\t') ? '\t' : ',';
                rows.Add((i + 1, text.Split(sep)));
            }
            return rows;
        }

        /// <summary>A number with '.' or ',' as the decimal mark; null for an empty cell.</summary>
        public static bool TryNumber(string cell, out double? value)
        {
            value = null;
            var s = (cell ?? string.Empty).Trim();
            if (s.Length == 0) return true;
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            value = v;
            return true;
        }

        /// <summary>A whole number (an .xlsx cell may hold it as 12 or 12.0).</summary>
        public static bool TryInt(string cell, out int value)
        {
            value = 0;
            if (!TryNumber(cell, out var v) || v == null || v.Value != Math.Floor(v.Value) || Math.Abs(v.Value) > int.MaxValue)
                return false;
            value = (int)v.Value;
            return true;
        }
    }
}
