using System;
using System.Collections.Generic;

namespace RevitDirectShape
{
    /// <summary>
    /// Таблица «Результаты ЖБ» (CSV или XLSX): номер элемента, режим («Полная» или «Прочность»),
    /// AS1, AS2, AS3, AS4, ASW1, ASW2 и сообщение; пустая ячейка — нет значения.
    /// </summary>
    public static class RcbResultsCSV
    {
        public class RcValues
        {
            public double? AS1 { get; set; }
            public double? AS2 { get; set; }
            public double? AS3 { get; set; }
            public double? AS4 { get; set; }
            public double? ASW1 { get; set; }
            public double? ASW2 { get; set; }
            public string Message { get; set; }
        }

        /// <summary>Results of one element in both modes; a mode missing from the table stays null.</summary>
        public class RcPair
        {
            public RcValues Full { get; set; }
            public RcValues Strength { get; set; }
        }

        /// <summary>
        /// Element number → its results. A row with a bad number, an unknown mode or an unreadable value is
        /// left out with a warning line; a later row of the same element and mode replaces an earlier one.
        /// </summary>
        public static Dictionary<int, RcPair> Load(string path, out List<string> warnings)
        {
            warnings = new List<string>();
            var result = new Dictionary<int, RcPair>();

            foreach (var (line, cells) in LiraTable.ReadRows(path))
            {
                string Cell(int i) => i < cells.Length ? cells[i] : string.Empty;
                var values = new double?[6];
                bool numbersOk = true;
                for (int i = 0; i < 6; i++)
                    numbersOk &= LiraTable.TryNumber(Cell(2 + i), out values[i]);

                string mode = Cell(1).Trim();
                bool full = mode.StartsWith("Полн", StringComparison.OrdinalIgnoreCase);
                bool strength = mode.StartsWith("Проч", StringComparison.OrdinalIgnoreCase);
                if (!LiraTable.TryInt(Cell(0), out var element) || !(full || strength) || !numbersOk)
                {
                    warnings.Add($"Результаты ЖБ, строка {line}: ожидались номер элемента, режим «Полная»/«Прочность» и числа AS — строка пропущена.");
                    continue;
                }

                var rc = new RcValues
                {
                    AS1 = values[0], AS2 = values[1], AS3 = values[2], AS4 = values[3], ASW1 = values[4], ASW2 = values[5],
                    Message = string.IsNullOrWhiteSpace(Cell(8)) ? null : Cell(8).Trim()
                };
                if (!result.TryGetValue(element, out var pair)) result[element] = pair = new RcPair();
                if (full) pair.Full = rc; else pair.Strength = rc;
            }
            return result;
        }
    }
}
