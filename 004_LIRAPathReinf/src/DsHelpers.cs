/*
 * Loads LIRA reinforcement results from DirectShape elements and sorts them into reinforcement
 * patches per host construct. ReadDsAsParameters builds a DsInfo for each shape from its bounding
 * box, six area parameters and an optional metre coordinate list.
 * HostAssignment.AssignDsToHostsFromCsv then links shapes to hosts through a CSV map. The Host
 * field it sets is the one BucketByDominantDirection and FilterExceeding need, since both skip
 * rows whose Host is null. BucketByDominantDirection splits each host's shapes by their longer
 * extent, and FilterExceeding keeps those whose area exceeds a threshold. GetDsVertices reads
 * exact vertices from the element geometry instead of from parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;
using LIRA_PathReinf.Models;

namespace LIRA_PathReinf
{
    /// <summary>
    /// Stateless helpers; all data travels in DsInfo objects, which several methods here change in
    /// place (areas, Vertices, Host).
    /// </summary>
    public static class DsHelpers
    {
        // Читает все параметры DirectShape (Этап A)
        private static double GetDoubleParam(Element e, string paramName)
        {
            // A missing parameter, a value that does not parse, or any storage type other than
            // Double or String (Integer included) gives 0.0, so absent data looks like zero area.
            var p = e.LookupParameter(paramName);
            if (p == null) return 0.0;
            // Double storage is returned as is, in Revit internal units, with no conversion.
            if (p.StorageType == StorageType.Double)
                return p.AsDouble();
            // Text values may use a decimal comma: "12,5" becomes "12.5" and parses as 12.5 under
            // the invariant culture. A null string makes TryParse fail and falls through to 0.0.
            if (p.StorageType == StorageType.String)
            {
                double v;
                if (double.TryParse(p.AsString()?.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            return 0.0;
        }

        /// <summary>
        /// Builds one DsInfo per element in input order, with no filtering. Host is not set here;
        /// HostAssignment fills it later.
        /// </summary>
        public static List<DsInfo> ReadDsAsParameters(Document doc, IList<DirectShape> list)
        {
            var result = new List<DsInfo>();

            foreach (var ds in list)
            {
                // The bounding box is taken for the document's active view, so it can be null when
                // there is no view context. BucketByDominantDirection then skips a shape that also
                // has no vertices.
                var info = new DsInfo
                {
                    DS = ds,
                    Bbox = ds.get_BoundingBox(doc.ActiveView)
                };

                // Чтение площадей из параметров (Этап A)
                info.AS1_Full = GetDoubleParam(ds, "Lira.AS1.Полная");
                // Each area is read by parameter name; a shape without a given parameter gets 0
                // for that area. FilterExceeding compares AS1–AS4 against the threshold.
                info.AS2_Full = GetDoubleParam(ds, "Lira.AS2.Полная");
                info.AS3_Full = GetDoubleParam(ds, "Lira.AS3.Полная");
                info.AS4_Full = GetDoubleParam(ds, "Lira.AS4.Полная");
                info.ASW1_Full = GetDoubleParam(ds, "Lira.ASW1.Полная");
                info.ASW2_Full = GetDoubleParam(ds, "Lira.ASW2.Полная");

                // Координаты вершин из параметра Lira.Координаты (в метрах)
                var coordParam = ds.LookupParameter("Lira.Координаты");
                // When the coordinate parameter is missing or blank, Vertices is not assigned, and
                // the bucketing falls back to the bounding box.
                if (coordParam != null)
                {
                    string coordStr = coordParam.AsString();
                    if (!string.IsNullOrWhiteSpace(coordStr))
                    {
                        // The stored list may still be empty if no line parsed;
                        // BucketByDominantDirection treats that the same as no coordinates.
                        info.Vertices = ParseVerticesMetersToFeet(coordStr);
                    }
                }

                result.Add(info);
            }

            return result;
        }

        // Перечитывает параметры только для ОДНОГО DS после записи
        public static void ReadAsParametersForOne(Document doc, DsInfo info)
        {
            // Updates only the six area fields of an existing DsInfo after its parameters were
            // rewritten; DS, Bbox, Vertices and Host are left untouched.
            var ds = info.DS;
            if (ds == null) return;

            // Перечитать 6 параметров площадей
            info.AS1_Full = ReadDoubleParam(ds, "Lira.AS1.Полная");
            info.AS2_Full = ReadDoubleParam(ds, "Lira.AS2.Полная");
            info.AS3_Full = ReadDoubleParam(ds, "Lira.AS3.Полная");
            info.AS4_Full = ReadDoubleParam(ds, "Lira.AS4.Полная");
            info.ASW1_Full = ReadDoubleParam(ds, "Lira.ASW1.Полная");
            info.ASW2_Full = ReadDoubleParam(ds, "Lira.ASW2.Полная");
        }

        /// <summary>
        /// Same rules as GetDoubleParam: 0.0 for missing, unparsable or non-Double/non-String
        /// values, and commas accepted as decimal separators.
        /// </summary>
        private static double ReadDoubleParam(Element el, string name)
        {
            var p = el.LookupParameter(name);
            if (p == null) return 0.0;
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            if (p.StorageType == StorageType.String)
            {
                double v;
                if (double.TryParse(p.AsString()?.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            return 0.0;
        }

        // Парсинг координат из параметра Lira.Координаты (в метрах -> футы)
        // Формат: "x;y;z" по строкам, разделитель - точка с запятой
        private static List<XYZ> ParseVerticesMetersToFeet(string s)
        {
            // Each text line gives at most one point. Lines that do not parse are skipped without
            // error, so the result can be shorter than the line count.
            var result = new List<XYZ>();

            // Заменяем возможные разделители строк и парсим "x;y;z" по строкам
            var lines = s.Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Replacing "\r" with "\n" turns "\r\n" into two breaks; RemoveEmptyEntries drops
                // the blank piece, so Windows, Unix and old Mac line endings all work.
                var parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than three fields are skipped; fields beyond the third are
                // ignored. Empty fields are removed first, so "1;;2;3" reads as 1, 2, 3.
                if (parts.Length < 3) continue;

                double xm, ym, zm;
                // All three values must parse or the whole line is dropped. A comma inside a field
                // is a decimal separator, since fields are split on ';' only.
                if (double.TryParse(parts[0].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out xm)
                 && double.TryParse(parts[1].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out ym)
                 && double.TryParse(parts[2].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out zm))
                {
                    // Метры -> футы (внутренние единицы Revit)
                    double xf = UnitUtils.ConvertToInternalUnits(xm, UnitTypeId.Meters);
                    // Example: the line "1,5;0;3" gives 1.5 m, which is about 4.921 ft; 3 m is
                    // about 9.843 ft.
                    double yf = UnitUtils.ConvertToInternalUnits(ym, UnitTypeId.Meters);
                    double zf = UnitUtils.ConvertToInternalUnits(zm, UnitTypeId.Meters);

                    result.Add(new XYZ(xf, yf, zf));
                }
            }

            return result;
        }

        // === Группировка по ХОСТУ + направление ===
        public static Dictionary<PatchKey, List<DsInfo>> BucketByDominantDirection(
            List<DsInfo> all, bool lowX, bool lowY, bool topX, bool topY)
        {
            // The result is keyed by host plus direction plus layer. Rows with a null Host never
            // reach it.
            var res = new Dictionary<PatchKey, List<DsInfo>>();

            // Группируем по хосту
            foreach (var hostGroup in all.Where(d => d.Host != null).GroupBy(d => d.Host))
            {
                // Grouping relies on HostConstruct equality, so rows that share one host object
                // land in the same group.
                HostConstruct host = hostGroup.Key;
                var rows = hostGroup.ToList();

                // Разделяем на первое направление (X) и второе направление (Y)
                var xDirectionRows = new List<DsInfo>();
                var yDirectionRows = new List<DsInfo>();

                foreach (var di in rows)
                {
                    // Vertex extents are used when coordinates are present; otherwise the view
                    // bounding box is used. Both paths apply the same comparison rule.
                    if (di.Vertices == null || di.Vertices.Count == 0)
                    {
                        // Fallback на bbox
                        var b = di.Bbox;
                        // A shape with no vertices and no bounding box goes into neither bucket
                        // and appears in no patch.
                        if (b == null) continue;

                        var dx = Math.Abs(b.Max.X - b.Min.X);
                        var dy = Math.Abs(b.Max.Y - b.Min.Y);

                        // For a vertical host the comparison uses the horizontal extent in plan
                        // against Z, so the "X" bucket there means the horizontal run along the
                        // wall, whatever its direction, and the "Y" bucket means the vertical run.
                        if (host.Kind == HostKind.Slab)
                        {
                            // Для горизонталей: если dx >= dy, то X-направление, иначе Y-направление
                            if (dx >= dy)
                                xDirectionRows.Add(di);
                            else
                                yDirectionRows.Add(di);
                        }
                        else // Вертикаль
                        {
                            // Для вертикалей: если горизонталь >= dz, то первое направление, иначе второе
                            var dz = Math.Abs(b.Max.Z - b.Min.Z);
                            // Example: dx = 3, dy = 4, dz = 2 gives a plan length of 5 ≥ 2, so the
                            // shape goes to the X bucket. A tie also goes to X.
                            if (Math.Sqrt(dx * dx + dy * dy) >= dz)
                                xDirectionRows.Add(di);
                            else
                                yDirectionRows.Add(di);
                        }
                    }
                    else
                    {
                        // Анализ вершин
                        if (host.Kind == HostKind.Slab)
                        {
                            // Для горизонталей: ширина по X vs ширина по Y
                            double xMin, xMax, yMin, yMax;
                            // Vertices are already in feet, so these extents are directly
                            // comparable with bounding-box values.
                            GetMinMaxVerts(di.Vertices, 'X', out xMin, out xMax);
                            GetMinMaxVerts(di.Vertices, 'Y', out yMin, out yMax);

                            double dx = xMax - xMin;
                            double dy = yMax - yMin;

                            // For slabs a square footprint (dx == dy) counts as X.
                            if (dx >= dy)
                                xDirectionRows.Add(di);
                            else
                                yDirectionRows.Add(di);
                        }
                        else // Вертикаль
                        {
                            // Для вертикалей: ширина в плане (X и Y) vs ширина по Z
                            double xMin, xMax, yMin, yMax, zMin, zMax;
                            GetMinMaxVerts(di.Vertices, 'X', out xMin, out xMax);
                            GetMinMaxVerts(di.Vertices, 'Y', out yMin, out yMax);
                            GetMinMaxVerts(di.Vertices, 'Z', out zMin, out zMax);

                            // Despite its name, dy here is the plan diagonal of the X and Y
                            // extents, compared against the height as in the bounding-box branch.
                            double dy = Math.Sqrt((xMax - xMin) * (xMax - xMin) + (yMax - yMin) * (yMax - yMin));
                            double dz = zMax - zMin;

                            if (dy >= dz)
                                xDirectionRows.Add(di);
                            else
                                yDirectionRows.Add(di);
                        }
                    }
                }

                // Создаем патчи для выбранной оболочки
                if (lowX || topX)
                {
                    // Патч 1 (X-низ)
                    if (lowX)
                    {
                        // Each patch key is built for each enabled flag and written with the
                        // indexer, so a key for a host appears even when its bucket is empty.
                        var patch1Key = new PatchKey { Direction = "X", Level = "Низ", Host = host };
                        // The bottom and top patches of one direction get separate copies of the
                        // same rows. Changing one list does not affect the other.
                        res[patch1Key] = xDirectionRows.ToList();
                    }

                    // Патч 2 (X-верх)
                    if (topX)
                    {
                        var patch2Key = new PatchKey { Direction = "X", Level = "Верх", Host = host };
                        res[patch2Key] = xDirectionRows.ToList();
                    }
                }

                // Y patches take the Y bucket. With all four flags off, the method returns an
                // empty dictionary even though rows were classified.
                if (lowY || topY)
                {
                    // Патч 3 (Y-низ)
                    if (lowY)
                    {
                        var patch3Key = new PatchKey { Direction = "Y", Level = "Низ", Host = host };
                        res[patch3Key] = yDirectionRows.ToList();
                    }

                    // Патч 4 (Y-верх)
                    if (topY)
                    {
                        var patch4Key = new PatchKey { Direction = "Y", Level = "Верх", Host = host };
                        res[patch4Key] = yDirectionRows.ToList();
                    }
                }
            }

            return res;
        }

        // Вспомогательны метод для поиска min/max по оси
        private static void GetMinMaxVerts(List<XYZ> verts, char axis, out double v1, out double v2)
        {
            // Empty or null input gives 0 for both min and max, so the extent is 0.
            if (verts == null || verts.Count == 0)
            {
                v1 = v2 = 0;
                return;
            }

            // Any axis character other than 'X' or 'Y' selects Z.
            IEnumerable<double> coords = axis switch
            {
                'X' => verts.Select(v => v.X),
                'Y' => verts.Select(v => v.Y),
                _ => verts.Select(v => v.Z)
            };

            // The min and max are computed in two separate passes over the projection.
            v1 = coords.Min();
            v2 = coords.Max();
        }

        // === Фильтр превышений с группировкой по ХОСТУ ===
        public static Dictionary<PatchKey, List<DsInfo>> FilterExceeding(
            List<DsInfo> all, double thrCm2PerM, bool lowX, bool lowY, bool topX, bool topY)
        {
            // Unlike BucketByDominantDirection, patches here are chosen by area value, not
            // geometry: AS1 → X bottom, AS2 → X top, AS3 → Y bottom, AS4 → Y top.
            var dict = new Dictionary<PatchKey, List<DsInfo>>();

            foreach (var host in all.Where(d => d.Host != null).GroupBy(d => d.Host!))
            {
                var rows = host.ToList();

                // AddPatch appends to an existing list instead of replacing it, so rows are merged
                // if the same key arrives twice.
                void AddPatch(string dir, string lvl, IEnumerable<DsInfo> items, HostConstruct h)
                {
                    var key = new PatchKey { Direction = dir, Level = lvl, Host = h };
                    if (!dict.ContainsKey(key)) dict[key] = new List<DsInfo>();
                    dict[key].AddRange(items);
                }

                // Используем уже рассчитанные полные площади (Этап A, без исключений)
                if (lowX)
                {
                    // The comparison is strictly greater: a value equal to the threshold is not
                    // included. Missing parameters read as 0, so those shapes never pass a
                    // non-negative threshold.
                    var itemsX1 = rows.Where(d => d.AS1_Full > thrCm2PerM);
                    // A patch is created only when at least one row exceeds the threshold, so this
                    // dictionary never holds empty lists.
                    if (itemsX1.Any())
                        AddPatch("X", "Низ", itemsX1, host.Key);
                }
                if (topX)
                {
                    // AS2 drives the X top layer; a shape can fall into several patches when more
                    // than one area exceeds the threshold.
                    var itemsX2 = rows.Where(d => d.AS2_Full > thrCm2PerM);
                    if (itemsX2.Any())
                        AddPatch("X", "Верх", itemsX2, host.Key);
                }
                if (lowY)
                {
                    var itemsY1 = rows.Where(d => d.AS3_Full > thrCm2PerM);
                    if (itemsY1.Any())
                        AddPatch("Y", "Низ", itemsY1, host.Key);
                }
                if (topY)
                {
                    var itemsY2 = rows.Where(d => d.AS4_Full > thrCm2PerM);
                    if (itemsY2.Any())
                        AddPatch("Y", "Верх", itemsY2, host.Key);
                }
            }

            return dict;
        }

        // ===== Вершины DirectShape (точные координаты) =====
        public static List<XYZ> GetDsVertices(Autodesk.Revit.DB.Element ds, double dedupTolMm = 1.0)
        {
            // A null element or missing geometry gives an empty list, never null.
            var outPts = new List<XYZ>();
            if (ds == null) return outPts;

            // Fine detail level and non-visible objects widen the geometry collected; references
            // are not needed because only coordinates are read.
            var opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            // Vertices come out in model coordinates and internal units (feet), like those from
            // ParseVerticesMetersToFeet.
            GeometryElement geom = ds.get_Geometry(opt);
            if (geom == null) return outPts;

            // Обходим геометрию в модели
            CollectVertices(geom, Transform.Identity, outPts);

            // Удаляем дубли по порогу
            return DedupVerticesByMm(outPts, dedupTolMm);
        }

        // рекурсивный обход GeometryObject + учёт трансформаций Transform
        private static void CollectVertices(GeometryElement ge, Transform tr, List<XYZ> outPts)
        {
            // Points, polylines and other geometry types are not matched by the switch and add
            // nothing.
            foreach (GeometryObject obj in ge)
            {
                switch (obj)
                {
                    // Each point is passed through the current transform; at the top level that is
                    // the identity.
                    case Mesh m:
                        for (int i = 0; i < m.Vertices.Count; i++)
                            outPts.Add(tr.OfPoint(m.Vertices[i]));
                        break;

                    case Solid s:
                        // Solids without faces are skipped entirely, edges included.
                        if (s.Faces.Size > 0)
                        {
                            foreach (Face f in s.Faces)
                            {
                                // Face triangulation and edge tessellation often yield the same
                                // corner many times; DedupVerticesByMm removes those repeats
                                // later.
                                var fm = f.Triangulate();
                                for (int i = 0; i < fm.Vertices.Count; i++)
                                    outPts.Add(tr.OfPoint(fm.Vertices[i]));
                            }
                            foreach (Edge e in s.Edges)
                            {
                                var poly = e.Tessellate();
                                if (poly == null) continue;
                                foreach (var p in poly)
                                    outPts.Add(tr.OfPoint(p));
                            }
                        }
                        break;

                    // Bare curves add their tessellation points. A null tessellation is skipped.
                    case Curve c:
                        {
                            var pts = c.Tessellate();
                            if (pts == null) break;
                            foreach (var p in pts)
                                outPts.Add(tr.OfPoint(p));
                        }
                        break;

                    // Recursion handles nested instances to any depth, all with the same transform
                    // argument.
                    case GeometryInstance gi:
                        {
                            var inner = gi.GetInstanceGeometry();
                            // GetInstanceGeometry already returns transformed geometry, so only
                            // the outer transform is applied on top of it.
                            if (inner != null)
                                CollectVertices(inner, tr, outPts);
                        }
                        break;
                }
            }
        }

        // Дедупликация точек по порогу в мм
        private static List<XYZ> DedupVerticesByMm(IEnumerable<XYZ> pts, double tolMm)
        {
            // Keeps the first point found in each grid cell, in input order, and returns the
            // original XYZ, not a rounded one.
            var result = new List<XYZ>();
            if (pts == null) return result;

            // Квантование до 1мм, чтобы грани с одинаковыми точками схлопнулись
            var set = new HashSet<(int, int, int)>();
            // The tolerance is in metres and never below 1 mm: tolMm = 0.2 still uses 0.001 m, and
            // tolMm = 5 uses 0.005 m.
            double tol = Math.Max(0.001, tolMm / 1000.0); // допуск в метрах

            foreach (var p in pts)
            {
                // Конвертация в метры для квантования
                double pxMeters = UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Meters);
                double pyMeters = UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Meters);
                double pzMeters = UnitUtils.ConvertFromInternalUnits(p.Z, UnitTypeId.Meters);

                // Example with tol = 0.005 m: x = 1.2345 m gives 246.9, which rounds to 247.
                // Points in the same cell merge. Two points closer than tol but on opposite sides
                // of a cell boundary stay separate.
                int qx = (int)Math.Round(pxMeters / tol, MidpointRounding.AwayFromZero);
                int qy = (int)Math.Round(pyMeters / tol, MidpointRounding.AwayFromZero);
                int qz = (int)Math.Round(pzMeters / tol, MidpointRounding.AwayFromZero);

                // HashSet.Add returns false for a cell already seen, so later points in that cell
                // are dropped.
                if (set.Add((qx, qy, qz))) result.Add(p);
            }
            return result;
        }
        // === Хост-привязка по CSV ===

        public static class HostAssignment
        {
            // Загрузка карты DS->Хост из CSV
            public static Dictionary<long, long> LoadDsHostMapFromCsv()
            {
                // The map goes from DirectShape id to host id. The empty map is the result when
                // the file is absent.
                var map = new Dictionary<long, long>();
                try
                {
                    // The file is looked up under the current user's roaming application data
                    // folder.
                    var root = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "QuaviBex_Data", "LIRA_PathReinf");
                    var path = System.IO.Path.Combine(root, "ds_host_map.csv");

                    if (!System.IO.File.Exists(path)) return map;

                    using (var sr = new System.IO.StreamReader(path))
                    {
                        // The first non-blank line is treated as the header and skipped, whatever
                        // it contains.
                        string? line; bool header = true;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            if (header) { header = false; continue; }

                            // Tab, semicolon and comma all separate fields, and empty fields are
                            // removed. Extra columns after the first two are ignored.
                            var parts = line.Split(new[] { '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length < 2) continue;

                            // Ids are parsed as int before being stored as long, so a row with an
                            // id outside the int range is silently skipped.
                            if (int.TryParse(parts[0].Trim(), out var ds) &&
                                int.TryParse(parts[1].Trim(), out var host))
                            {
                                // A repeated DirectShape id overwrites the earlier row: the last
                                // one in the file wins.
                                map[ds] = host;
                            }
                        }
                    }
                }
                catch { /* тихо игнорируем ошибки чтения */ }

                // The map lives outside the try block, so a read error partway returns the rows
                // read so far.
                return map;
            }

            // Присваиваем элементу Host по CSV
            public static void AssignDsToHostsFromCsv(IList<DsInfo> dsInfos, IList<HostConstruct> selectedHosts)
            {
                // An empty input list is left unchanged. In every other path each DsInfo's Host is
                // reset first.
                if (dsInfos == null || dsInfos.Count == 0) return;
                if (selectedHosts == null || selectedHosts.Count == 0)
                {
                    foreach (var d in dsInfos) d.Host = null; // нет выбранных хостов - сбрасываем
                    return;
                }

                // When the CSV is missing, empty or yields no valid rows, every Host is cleared.
                // The bucketing and filter methods then produce no patches.
                var map = LoadDsHostMapFromCsv();
                if (map.Count == 0)
                {
                    foreach (var d in dsInfos) d.Host = null; // CSV не найден - сбрасываем
                    return;
                }

                // Индекс по Id выбранных хостов для быстрого поиска
                var hostById = new Dictionary<long, HostConstruct>();
                // If two selected hosts share an id, the first one in the list is kept.
                foreach (var h in selectedHosts)
                {
                    var id = h.Id.ValueToLong();
                    if (!hostById.ContainsKey(id)) hostById[id] = h;
                }

                foreach (var di in dsInfos)
                {
                    // The Host is cleared before lookup, so a shape missing from the map, or
                    // mapped to a host that is not selected, ends up with no host.
                    di.Host = null;
                    if (di.DS == null) continue;

                    var key = di.DS.Id.ValueToLong();
                    // Both lookups must succeed: the shape id must be in the CSV and its host id
                    // must belong to a selected host.
                    if (map.TryGetValue(key, out var hostId) && hostById.TryGetValue(hostId, out var host))
                    {
                        di.Host = host;
                    }
                }
            }
        }
    }
}
