using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDirectShape
{
    /// <summary>
    /// Полигоны элементов LIRA из таблиц Elements и Coords (CSV или XLSX).
    /// Elements: номер элемента, затем номера его узлов по контуру. Coords: номер узла, X, Y, Z в метрах.
    /// </summary>
    public static class CoordsFromCSV
    {
        /// <summary>
        /// Element number with its nodes' points in metres, in the order of the Elements table. A bad row, or an
        /// element naming a node that Coords lacks, is left out with a warning line.
        /// </summary>
        public static List<(int, List<XYZ>)> BuildPolygonsMeters(string elementsPath, string coordsPath, out List<string> warnings)
        {
            warnings = new List<string>();

            var nodes = new Dictionary<int, XYZ>();
            foreach (var (line, cells) in LiraTable.ReadRows(coordsPath))
            {
                if (cells.Length < 4 || !LiraTable.TryInt(cells[0], out var node)
                    || !LiraTable.TryNumber(cells[1], out var x) || !LiraTable.TryNumber(cells[2], out var y) || !LiraTable.TryNumber(cells[3], out var z)
                    || x == null || y == null || z == null)
                {
                    warnings.Add($"Coords, строка {line}: ожидались номер узла и X, Y, Z — строка пропущена.");
                    continue;
                }
                nodes[node] = new XYZ(x.Value, y.Value, z.Value);
            }

            var result = new List<(int, List<XYZ>)>();
            foreach (var (line, cells) in LiraTable.ReadRows(elementsPath))
            {
                var used = cells.Skip(1).Where(c => c.Trim().Length > 0).ToList();
                var ids = new List<int>();
                if (!LiraTable.TryInt(cells[0], out var element) || used.Count < 3 || used.Any(c => !TryAdd(ids, c)))
                {
                    warnings.Add($"Elements, строка {line}: ожидались номер элемента и не меньше трёх номеров узлов — строка пропущена.");
                    continue;
                }

                var missing = ids.Where(n => !nodes.ContainsKey(n)).ToList();
                if (missing.Count > 0)
                {
                    warnings.Add($"Элемент {element}: узлы {string.Join(", ", missing)} не найдены в Coords — элемент пропущен.");
                    continue;
                }

                result.Add((element, ids.Select(n => nodes[n]).ToList()));
            }
            return result;
        }

        private static bool TryAdd(List<int> ids, string cell)
        {
            if (!LiraTable.TryInt(cell, out var id)) return false;
            ids.Add(id);
            return true;
        }
    }
}
