/*
 * Decides, for every DirectShape visible in the active view, which visible structural element
 * hosts it. It writes the pairs as a semicolon-separated map file and shows a text report.
 * Geometry is read once and cached: each DirectShape gets its solids and bounding box, and each
 * host candidate also gets its distinct face normals. Every DirectShape then takes one of two
 * paths, chosen by the normal of its largest planar face. Near-vertical shapes are matched only
 * against walls, by normal alignment and box distance. Other shapes are matched against any
 * overlapping host, by normal alignment times a category weight. DirectShapes with no host are
 * selected in the model, and every exit path, including the error path, overwrites the same CSV
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media; // FontFamily, Brushes
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.RevitCommon;

namespace Intersection
{
    [Transaction(TransactionMode.Manual)]
    public partial class CheckDsOwnershipCommand : IExternalCommand
    {
        /// <summary>
        /// Команда:
        /// 1) Сканирует видимые DirectShape и конструкции на активном виде,
        /// 2) Для каждого DS определяет Host-элемент,
        /// 3) Назначает DS → Host,
        /// 4) Сразу записывает файл с картой DS → Host,
        /// 5) Выводит отчёт и выделяет DS без хозяина, если они есть.
        ///
        /// Логика выбора хоста для DS:
        /// - Если DS перпендикулярен XY → ищем стены, нормаль которых совпадает с нормалью DS → выбираем одну по расстоянию / совпадению нормали.
        /// - Если DS не перпендикулярен XY → ищем конструкции, пересекающиеся с DS → выбираем одну по максимальному весу.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The same version-stamped title is used for the access error, the confirmation dialog
            // and the report window.
            string title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle(
                "Назначить хосты DS",
                typeof(CheckDsOwnershipCommand).Assembly);

            string accessError;
            // Without plugin access the command stops with Cancelled before touching the model,
            // and the error text goes both into the Revit message and into a dialog.
            if (!QuaviBex.Abstractions.QuaviBexRuntime.TryRequirePluginAccess(typeof(CheckDsOwnershipCommand).Assembly, "intersection", out var _, out accessError))
            {
                message = accessError;
                TaskDialog.Show(title, accessError);
                return Result.Cancelled;
            }

            // No transaction is opened anywhere in the command; the model is only read and the
            // selection is changed, so Manual mode costs nothing here.
            var uiApp = commandData.Application;
            var uidoc = uiApp.ActiveUIDocument;
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            // No is the default button, so pressing Enter does not start the scan or overwrite the
            // map file.
            var confirm = new TaskDialog(title)
            {
                MainInstruction = "Выполнить анализ принадлежности DS?",
                MainContent =
                    "Будет:\n" +
                    "  • просканированы видимые на активном виде DirectShape и конструкции,\n" +
                    "  • найден хост для каждого DS (или помечено как без хоста),\n" +
                    "  • перезаписан файл ds_host_map.csv в %appdata%\\QuaviBex_Data\\LIRA_PathReinf\\,\n" +
                    "  • выделены в модели DS без хоста.\n" +
                    "\n" +
                    "Продолжить?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            if (confirm.Show() != TaskDialogResult.Yes)
            {
                return Result.Cancelled;
            }

            // Timing starts after confirmation, so the reported milliseconds do not include the
            // time the user spent in the dialog.
            var sw = Stopwatch.StartNew();

            // These counts are declared outside the try so they keep the raw collector sizes; the
            // report shows these totals, not the number of elements that had usable geometry.
            int dsCount = 0;
            int hostCount = 0;

            try
            {
                // Собираем все "конструкции" (элементы, пригодные как хосты) и DirectShapes на активном виде
                var hostElements = GetHostElementsVisibleInView(doc, view);
                var dsElements = GetDirectShapesVisibleInView(doc, view);

                hostCount = hostElements.Count;
                dsCount = dsElements.Count;

                var sb = new StringBuilder();
                // The header row is written on every path, so the file always exists with at least
                // this line, even when nothing is matched.
                sb.AppendLine("DS_Id;Host_Id");

                // Подготовка списков для выделения в конце
                var unassignedIds = new List<ElementId>();

                //
                // Если конструкций или DS нет — сохраняем пустой файл и выделяем все DS без хоста
                //
                if (hostElements.Count == 0 || dsElements.Count == 0)
                {
                    // Each early exit stops the timer before saving, so file writing is not
                    // counted; on the normal path the save happens before the stop.
                    sw.Stop();

                    // An empty view still overwrites any previous map with a header-only file, so
                    // stale pairs from an earlier run do not survive.
                    string filePath = SaveCsvToFile(sb.ToString());

                    // DS без хоста (если нет конструкций)
                    if (hostElements.Count == 0 && dsElements.Count > 0)
                    {
                        // When there are DirectShapes but no hosts, all of them count as
                        // unassigned; when there are no DirectShapes, nothing is selected and the
                        // unassigned count is 0.
                        foreach (var ds in dsElements)
                            unassignedIds.Add(ds.Id);

                        SafeSelectElements(uidoc, unassignedIds);
                    }

                    string summaryEmpty = BuildSummaryText(filePath, view, hostCount, dsCount, 0, unassignedIds.Count, sw.ElapsedMilliseconds);
                    ShowReportWindow(summaryEmpty);

                    return Result.Succeeded;
                }

                //
                // 1) Предвычисление геометрии DS (кэш): список Solid'ов и BBox
                //
                var dsInfos = dsElements
                    .Select(ds => new DsInfo(ds, GetAllSolids(ds), GetBBoxSafe(ds)))
                    .Where(info => info.Solids.Count > 0 && info.BBox != null)
                    .ToList();

                // Reached only when every DirectShape lacks a positive-volume solid or a bounding
                // box.
                if (dsInfos.Count == 0)
                {
                    sw.Stop();

                    string filePath = SaveCsvToFile(sb.ToString());

                    // Все DS можно считать "без хоста", потому что у них нет пригодной геометрии
                    foreach (var ds in dsElements)
                        unassignedIds.Add(ds.Id);

                    SafeSelectElements(uidoc, unassignedIds);

                    string summaryInvalid = BuildSummaryText(filePath, view, hostCount, dsCount, 0, unassignedIds.Count, sw.ElapsedMilliseconds);
                    ShowReportWindow(summaryInvalid);

                    return Result.Succeeded;
                }

                //
                // 2) Предвычисление геометрии хостов (кэш):
                //    - список Solid'ов
                //    - главные нормали граней
                //    - BBox
                //
                var hostGeoCache = new Dictionary<ElementId, HostGeomInfo>();

                // A host is dropped from matching if it has no bounding box, no solid with volume
                // above 1e-6, or no planar face of at least 0.1 square units, because all three
                // are used in scoring.
                foreach (var host in hostElements)
                {
                    var bbox = GetBBoxSafe(host);
                    if (bbox == null)
                        continue;

                    var solids = GetAllSolids(host);
                    if (solids.Count == 0)
                        continue;

                    var mainNormals = GetHostMainNormals(solids);
                    if (mainNormals.Count == 0)
                        continue;

                    // Guards against the same element appearing twice in the collected list, which
                    // would make Add throw.
                    if (!hostGeoCache.ContainsKey(host.Id))
                        hostGeoCache.Add(host.Id, new HostGeomInfo(host, bbox, solids, mainNormals));
                }

                // Hosts were collected but none survived the geometry filters, so every
                // DirectShape is reported unassigned.
                if (hostGeoCache.Count == 0)
                {
                    sw.Stop();

                    string filePath = SaveCsvToFile(sb.ToString());

                    // Все DS — без хоста
                    foreach (var ds in dsElements)
                        unassignedIds.Add(ds.Id);

                    SafeSelectElements(uidoc, unassignedIds);

                    string summaryNoHosts = BuildSummaryText(filePath, view, hostCount, dsCount, 0, unassignedIds.Count, sw.ElapsedMilliseconds);
                    ShowReportWindow(summaryNoHosts);

                    return Result.Succeeded;
                }

                // DS без пригодной геометрии (нет Solid'ов или BBox) тоже без хоста
                var validDsIds = new HashSet<ElementId>(dsInfos.Select(info => info.Element.Id));
                // DirectShapes filtered out of dsInfos are added first, so the unassigned list
                // covers every collected DirectShape, not only those that failed matching.
                foreach (var ds in dsElements)
                    if (!validDsIds.Contains(ds.Id))
                        unassignedIds.Add(ds.Id);

                //
                // 3) Основной цикл назначения DS → Host
                //
                var pairs = new List<Tuple<ElementId, ElementId>>();

                foreach (var dsInfo in dsInfos)
                {
                    // A DirectShape with no planar face has no main normal and cannot be
                    // classified, so it goes straight to the unassigned list.
                    var dsNormal = TryGetDsMainNormal(dsInfo.Solids);
                    if (dsNormal == null)
                    {
                        unassignedIds.Add(dsInfo.Element.Id);
                        continue;
                    }

                    // The classification uses only the largest face; for example, a normal of
                    // (0.8, 0, 0.6) has |Z| = 0.6, so that shape goes to the second branch.
                    if (IsDsVertical(dsNormal))
                    {
                        // === Ветка 1: DS перпендикулярен XY (вертикальные) ===
                        ElementId bestWallId = null;
                        // The score starts at 0 and is only overwritten when a first candidate is
                        // accepted, so its initial value never wins a comparison.
                        double bestNormalScore = 0.0;
                        double bestDistance = double.PositiveInfinity;

                        foreach (var kvp in hostGeoCache)
                        {
                            ElementId hostId = kvp.Key;
                            var hostGeom = kvp.Value;

                            if (!IsWall(hostGeom.HostElement))
                            {
                                continue;
                            }
                            var wallNormal = GetWallMainNormal(hostGeom.HostElement);
                            if (wallNormal == null)
                            {
                                continue;
                            }

                            // Walls whose orientation deviates more than about 26 degrees from the
                            // DS normal (|cos| below 0.9) are skipped; the absolute value makes
                            // opposite facing count as aligned.
                            double dotWall = AbsDot(dsNormal, wallNormal);
                            if (dotWall < 0.9)
                            {
                                continue;
                            }

                            // Box distance is used as a cheap proximity test before any Boolean
                            // solid operation is tried.
                            double distance = BBoxDistance(hostGeom.BBox, dsInfo.BBox);

                            bool fineMatch = false;
                            // The costly Boolean intersection runs only when the boxes touch or
                            // overlap; a confirmed solid overlap forces the distance to exactly 0.
                            if (distance <= 1e-6 && AnySolidsIntersect(hostGeom.Solids, dsInfo.Solids))
                            {
                                fineMatch = true;
                                distance = 0.0;
                            }

                            // Walls whose boxes are farther apart than 0.164042 model units are
                            // rejected; boxes within 1e-6 pass this test even without a solid
                            // intersection.
                            if (!fineMatch && distance > 0.164042)
                            {
                                continue;
                            }

                            // The first acceptable wall is taken as the initial best, with no
                            // comparison.
                            if (bestWallId == null)
                            {
                                bestWallId = hostId;
                                bestNormalScore = dotWall;
                                bestDistance = distance;
                                continue;
                            }

                            // A candidate "fits" when its box distance is within 1e-6, whether or
                            // not the solids intersect; any fitting wall outranks every
                            // non-fitting one.
                            bool prevFit = (bestDistance <= 1e-6);
                            bool currFit = (distance <= 1e-6);

                            // Between two fitting walls only alignment decides, so with A (dot
                            // 0.92) and then B (dot 0.97), B replaces A; on equal alignment the
                            // first one stays.
                            if (prevFit && currFit)
                            {
                                if (dotWall > bestNormalScore)
                                {
                                    bestWallId = hostId;
                                    bestNormalScore = dotWall;
                                    bestDistance = distance;
                                }
                                continue;
                            }
                            // Example: the best so far is 0.1 away with dot 0.99, and this wall is
                            // at distance 0 with dot 0.91; this wall wins because fit beats
                            // alignment.
                            if (!prevFit && currFit)
                            {
                                bestWallId = hostId;
                                bestNormalScore = dotWall;
                                bestDistance = distance;
                                continue;
                            }
                            // A non-fitting candidate can never replace a fitting best, however
                            // well it is aligned.
                            if (prevFit && !currFit)
                            {
                                continue;
                            }

                            // Both walls are non-fitting, so the nearer one wins; the 1e-9 margin
                            // keeps near-equal distances from flipping the choice on rounding
                            // noise.
                            if (distance + 1e-9 < bestDistance)
                            {
                                bestWallId = hostId;
                                bestNormalScore = dotWall;
                                bestDistance = distance;
                                continue;
                            }

                            // Distances equal within 1e-9 fall back to the better-aligned wall.
                            if (Math.Abs(distance - bestDistance) < 1e-9 && dotWall > bestNormalScore)
                            {
                                bestWallId = hostId;
                                bestNormalScore = dotWall;
                                bestDistance = distance;
                            }
                        }

                        // When no wall passes the alignment and distance tests, the DirectShape is
                        // left unassigned; non-wall hosts are never considered in this branch.
                        if (bestWallId != null)
                        {
                            pairs.Add(Tuple.Create(dsInfo.Element.Id, bestWallId));
                        }
                        else
                        {
                            unassignedIds.Add(dsInfo.Element.Id);
                        }
                    }
                    else
                    {
                        // === Ветка 2: DS НЕ перпендикулярен XY ===
                        ElementId bestHostId = null;
                        // Because the comparison below is strict, a host whose total score is 0
                        // (all normals perpendicular to the DS normal) is never chosen, and on
                        // equal scores the host met first in dictionary enumeration wins.
                        double bestScore = 0.0;

                        foreach (var kvp in hostGeoCache)
                        {
                            ElementId hostId = kvp.Key;
                            var hostGeom = kvp.Value;

                            // Hosts whose boxes are strictly separated on any axis are skipped;
                            // boxes that only touch still count as intersecting.
                            if (!BBoxIntersects(hostGeom.BBox, dsInfo.BBox))
                                continue;

                            double distance = BBoxDistance(hostGeom.BBox, dsInfo.BBox);

                            // A host stays a candidate if the solids share volume above 1e-6 or if
                            // the boxes lie within 1e-6 of each other.
                            bool intersects = AnySolidsIntersect(hostGeom.Solids, dsInfo.Solids);
                            if (!intersects && distance > 1e-6)
                                continue;

                            // Takes the best alignment over the host's distinct face normals, so
                            // any one face parallel to the DS can give the full value of 1.
                            double maxNormalScore = 0.0;
                            foreach (var normal in hostGeom.MainNormals)
                            {
                                double value = AbsDot(dsNormal, normal);
                                if (value > maxNormalScore)
                                    maxNormalScore = value;
                            }

                            // Worked example: a DS normal of (0, 0.6, 0.8) against a floor normal
                            // of (0, 0, 1) scores 0.8 × 2.0 = 1.6, while against a wall with
                            // normals along X, Y and Z it scores 0.8 × 0.5 = 0.4, so the floor
                            // wins.
                            double catWeight = GetCategoryWeight(hostGeom.HostElement, false);
                            double totalScore = maxNormalScore * catWeight;

                            if (totalScore > bestScore)
                            {
                                bestScore = totalScore;
                                bestHostId = hostId;
                            }
                        }

                        if (bestHostId != null)
                        {
                            pairs.Add(Tuple.Create(dsInfo.Element.Id, bestHostId));
                        }
                        else
                        {
                            unassignedIds.Add(dsInfo.Element.Id);
                        }
                    }
                }

                //
                // 4) Формирование CSV из найденных пар
                //
                foreach (var pair in pairs)
                {
                    ElementId dsId = pair.Item1;
                    ElementId hostId = pair.Item2;

                    // Ids are written as plain integers separated by ';', with one row per
                    // assigned DirectShape.
                    sb.Append(dsId.ValueToLong());
                    sb.Append(";");
                    sb.Append(hostId.ValueToLong());
                    sb.AppendLine();
                }

                string csv = sb.ToString();
                // Unassigned DirectShapes get no row, so a consumer of the file sees only matched
                // pairs.
                string savedPath = SaveCsvToFile(csv);

                sw.Stop();

                // Selection happens before the modal report opens, so the unassigned shapes are
                // already highlighted while the report is read.
                SafeSelectElements(uidoc, unassignedIds);

                string summary = BuildSummaryText(savedPath, view, hostCount, dsCount, pairs.Count, unassignedIds.Count, sw.ElapsedMilliseconds);
                ShowReportWindow(summary);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from collecting, geometry, Boolean operations or file writing ends
                // up here, and the map file is overwritten with the error text in place of pairs.
                sw.Stop();

                // Попробуем хотя бы создать файл с ошибкой и отдать путь,
                // чтобы потом можно было проверить / прислать на разбор
                var emptySb = new StringBuilder();
                // The error lines start with '#' after the normal header, so a reader of the file
                // can tell a failed run from an empty one.
                emptySb.AppendLine("DS_Id;Host_Id");
                emptySb.AppendLine("# ERROR");
                emptySb.AppendLine("# " + ex.ToString());

                string errorPath = SaveCsvToFile(emptySb.ToString());

                string errorReport =
                    "ОШИБКА во время работы." + Environment.NewLine +
                    "Файл (для дебага) записан: " + errorPath + Environment.NewLine +
                    "Время до ошибки: " + sw.ElapsedMilliseconds + " мс" + Environment.NewLine +
                    Environment.NewLine +
                    ex.ToString();

                ShowReportWindow(errorReport);

                // The full exception text is returned as the Revit message, together with Failed,
                // after the report window has been closed.
                message = ex.ToString();
                return Result.Failed;
            }
        }
        


        /// <summary>
        /// Выделяет элементы в модели, обёрнуто в try/catch,
        /// чтобы не ронять команду, если что-то пошло не так.
        /// </summary>
        private void SafeSelectElements(UIDocument uidoc, List<ElementId> ids)
        {
            try
            {
                // An empty list leaves the current selection untouched rather than clearing it.
                if (ids != null && ids.Count > 0)
                {
                    uidoc.Selection.SetElementIds(ids);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Делает краткий текстовый отчёт для окна.
        /// </summary>
        private string BuildSummaryText(string filePath, View view, int hostCount, int dsCount, int pairsCount, int unassignedCount, long elapsedMs)
        {
            var sb = new StringBuilder();
            sb.AppendLine("DS -> Host экспорт завершён.");
            sb.AppendLine("Файл сохранён:");
            sb.AppendLine(filePath);
            sb.AppendLine();
            // The view name and id let the report be matched to the view whose visibility set was
            // scanned.
            sb.AppendLine("Вид: " + view.Name + " (Id " + view.Id.ValueToLong() + ")");
            sb.AppendLine("Конструкций на виде: " + hostCount);
            sb.AppendLine("DirectShape на виде: " + dsCount);
            sb.AppendLine("Назначенных пар DS->Host: " + pairsCount);
            sb.AppendLine("DS без хоста: " + unassignedCount + " (они выделены в модели)");
            sb.AppendLine("Время выполнения: " + elapsedMs + " мс");
            return sb.ToString();
        }

        /// <summary>
        /// Сохраняет готовый CSV в фиксированный путь.
        /// Возвращает полный путь к файлу.
        /// </summary>
        private string SaveCsvToFile(string csvText)
        {
            // The file lives under the user's roaming application data folder, so each Windows
            // user has one map file that every run overwrites.
            string appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string kpFolder = Path.Combine(appDataRoot, "QuaviBex_Data");
            string folderPath = Path.Combine(kpFolder, "LIRA_PathReinf");

            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every save.
            Directory.CreateDirectory(folderPath);

            string filePath = Path.Combine(folderPath, "ds_host_map.csv");
            // WriteAllText with Encoding.UTF8 prefixes the file with a byte-order mark and
            // replaces any previous content.
            File.WriteAllText(filePath, csvText, Encoding.UTF8);

            return filePath;
        }

        /// <summary>
        /// Показывает прокручиваемое окно с обычным текстом (а не MessageBox).
        /// Использует белый фон, чёрные шрифты моноширинный.
        /// </summary>
        private void ShowReportWindow(string text)
        {
            // A read-only TextBox is used so that the report, including exception text, can be
            // selected and copied.
            var tb = new System.Windows.Controls.TextBox
            {
                Text = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                AcceptsTab = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.White,
                Foreground = Brushes.Black,
                BorderThickness = new Thickness(10),
                Margin = new Thickness(10),
                IsReadOnly = true
            };

            var wnd = new Window
            {
                Title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle(
                    "DS -> Host экспорт",
                    typeof(CheckDsOwnershipCommand).Assembly),
                Width = 500,
                Height = 360,
                Content = tb,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResize,
                Topmost = false,
                Background = Brushes.White
            };

            // ShowDialog blocks until the window is closed, so Execute returns its Result only
            // afterwards.
            wnd.ShowDialog();
        }

        //
        // ----------------- Вспомогательная логика выборки / геометрии -----------------
        //

        private static List<Element> GetDirectShapesVisibleInView(Document doc, View view)
        {
            // A collector built with a view id returns only elements visible in that view, so
            // hidden or filtered-out DirectShapes are never processed.
            var collector = new FilteredElementCollector(doc, view.Id);
            return collector
                .OfClass(typeof(DirectShape))
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();
        }

        /// <summary>
        /// Безопасный BBox (world) для элемента, используем null как "без bbox"
        /// </summary>
        private static BoundingBoxXYZ GetBBoxSafe(Element e)
        {
            try
            {
                // Passing null asks for the model-space box instead of a view-specific one; the
                // Min and Max points are then used directly as world coordinates.
                return e.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Оценка "расстояния" между BoundingBoxXYZ.
        /// 0, если bbox пересекаются, иначе Евклидово расстояние между ближайшими точками двух AABB.
        /// </summary>
        private static double BBoxDistance(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // A missing box counts as infinitely far, so such a host can never pass the distance
            // thresholds.
            if (a == null || b == null)
                return double.PositiveInfinity;

            var minA = a.Min;
            var maxA = a.Max;
            var minB = b.Min;
            var maxB = b.Max;

            // Each axis gives the gap only when the intervals are strictly apart and 0 when they
            // overlap or touch; for example, A ends at X = 1 and B starts at X = 1.3 gives dx =
            // 0.3.
            double dx = 0.0;
            if (maxA.X < minB.X) dx = minB.X - maxA.X;
            else if (maxB.X < minA.X) dx = minA.X - maxB.X;

            double dy = 0.0;
            if (maxA.Y < minB.Y) dy = minB.Y - maxA.Y;
            else if (maxB.Y < minA.Y) dy = minA.Y - maxB.Y;

            double dz = 0.0;
            if (maxA.Z < minB.Z) dz = minB.Z - maxA.Z;
            else if (maxB.Z < minA.Z) dz = minA.Z - maxB.Z;

            // Continuing the example, dx = 0.3, dy = 0 and dz = 0.4 give a distance of 0.5.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Быстрая проверка пересечения BoundingBoxXYZ по AABB
        /// </summary>
        private static bool BBoxIntersects(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null)
                return false;

            var minA = a.Min;
            var maxA = a.Max;
            var minB = b.Min;
            var maxB = b.Max;

            // Strict comparisons mean boxes that share only a face, edge or corner are not
            // separate on that axis.
            bool xSeparate = maxA.X < minB.X || maxB.X < minA.X;
            bool ySeparate = maxA.Y < minB.Y || maxB.Y < minA.Y;
            bool zSeparate = maxA.Z < minB.Z || maxB.Z < minA.Z;

            // The boxes intersect only if no axis separates them, which matches BBoxDistance
            // returning 0.
            return !(xSeparate || ySeparate || zSeparate);
        }

        /// <summary>
        /// Собирает все непустые Solid'ы элемента (включая вложенные экземпляры).
        /// </summary>
        private static List<Solid> GetAllSolids(Element elem)
        {
            var result = new List<Solid>();
            if (elem == null)
                return result;

            // Fine detail and non-visible objects are requested so that solids hidden in coarser
            // or visibility-filtered geometry are still collected.
            var opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            // Elements with no geometry for these options give an empty list, which callers treat
            // as unusable.
            var geomElem = elem.get_Geometry(opt);
            if (geomElem == null)
                return result;

            foreach (var gObj in geomElem)
            {
                CollectSolidsRecursive(gObj, result);
            }

            return result;
        }

        /// <summary>
        /// Walks a geometry object: keeps solids with volume above 1e-6, recurses into instance
        /// geometry, and ignores every other kind of object such as curves or meshes.
        /// </summary>
        private static void CollectSolidsRecursive(GeometryObject gObj, List<Solid> acc)
        {
            var solid = gObj as Solid;
            if (solid != null)
            {
                // Zero-volume solids are common as containers for edges or faces and would make
                // Boolean operations fail, so they are dropped here.
                if (solid.Volume > 1e-6)
                    acc.Add(solid);
                return;
            }

            var instance = gObj as GeometryInstance;
            if (instance != null)
            {
                // GetInstanceGeometry returns the nested geometry already placed in model
                // coordinates, so collected solids can be compared directly with other elements.
                var instGeom = instance.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (var go in instGeom)
                        CollectSolidsRecursive(go, acc);
                }
            }
        }

        /// <summary>
        /// Проверка: есть ли хотя бы одно пересечение между непустыми объемами двух элементов.
        /// </summary>
        private static bool AnySolidsIntersect(List<Solid> solidsA, List<Solid> solidsB, double volumeTolerance = 1e-6)
        {
            foreach (var solidA in solidsA)
            {
                // Both lists are filtered again here, so the method also works for lists not built
                // by GetAllSolids.
                if (solidA == null || solidA.Volume <= volumeTolerance)
                    continue;

                foreach (var solidB in solidsB)
                {
                    if (solidB == null || solidB.Volume <= volumeTolerance)
                        continue;

                    try
                    {
                        // The cost grows as the number of solids in A times the number in B, but
                        // the method returns at the first pair with real overlap.
                        Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            solidA,
                            solidB,
                            BooleanOperationsType.Intersect);

                        // Touching solids produce an intersection of zero or tiny volume, which is
                        // not counted as an overlap.
                        if (intersection != null && intersection.Volume > volumeTolerance)
                            return true;
                    }
                    catch
                    {
                        // некоторые солиды могут не интерсектиться или бросить исключение, просто пропускаем
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Нормализация вектора
        /// </summary>
        private static XYZ NormalizeSafe(XYZ v)
        {
            // Vectors shorter than 1e-9 return null instead of being divided by a near-zero
            // length, and callers treat null as having no normal.
            if (v == null)
                return null;

            var len = v.GetLength();
            if (len < 1e-9)
                return null;

            return new XYZ(v.X / len, v.Y / len, v.Z / len);
        }

        /// <summary>
        /// Скалярное произведение нормалей по модулю (ориентация вдоль/против)
        /// </summary>
        private static double AbsDot(XYZ a, XYZ b)
        {
            if (a == null || b == null)
                return 0.0;

            // The absolute value makes opposite directions equal; for unit vectors the result runs
            // from 0 (perpendicular) to 1 (parallel or antiparallel).
            return Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z);
        }

        /// <summary>
        /// Основная "ось" DS: берём грань с максимальной площадью и возвращаем её нормаль.
        /// </summary>
        private static XYZ TryGetDsMainNormal(List<Solid> dsSolids)
        {
            // Only planar faces are considered; curved faces are ignored even when they are
            // larger.
            PlanarFace bestFace = null;
            double bestArea = 0.0;

            foreach (var s in dsSolids)
            {
                if (s == null)
                    continue;

                foreach (var f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    if (pf == null)
                        continue;

                    double area = pf.Area;
                    // Strict comparison keeps the first face found when several faces have the
                    // same area.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        bestFace = pf;
                    }
                }
            }

            if (bestFace == null)
                return null;

            // With thin plate-like shapes, the largest face is one of the two broad sides, so this
            // normal points across the plate.
            return NormalizeSafe(bestFace.FaceNormal);
        }

        /// <summary>
        /// DS считается "вертикальным" (перпендикулярным XY), если Z у нормали близок к 0
        /// </summary>
        private static bool IsDsVertical(XYZ dsNormal, double zThreshold = 0.5)
        {
            if (dsNormal == null)
                return false;

            // |Z| below 0.5 means the normal is more than 60 degrees from the Z axis; for example,
            // (0.8, 0, 0.6) gives |Z| = 0.6 and is not vertical.
            return Math.Abs(dsNormal.Z) < zThreshold;
        }

        /// <summary>
        /// Главные нормали хоста: попарно непараллельные нормали плоских граней с площадью не меньше minArea.
        /// </summary>
        private static List<XYZ> GetHostMainNormals(List<Solid> hostSolids, double minArea = 0.1)
        {
            var rawNormals = new List<XYZ>();

            foreach (var s in hostSolids)
            {
                if (s == null)
                    continue;

                foreach (var f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    if (pf == null)
                        continue;

                    // Faces smaller than minArea are skipped so that small edge and chamfer faces
                    // do not add stray directions.
                    if (pf.Area < minArea)
                        continue;

                    var n = NormalizeSafe(pf.FaceNormal);
                    if (n != null)
                        rawNormals.Add(n);
                }
            }

            // Deduplication is order dependent: the first normal of each direction is kept, and
            // later ones with |cos| above 0.99 (within about 8 degrees, either facing) are
            // dropped.
            var unique = new List<XYZ>();
            foreach (var n in rawNormals)
            {
                // For a box-shaped element the six face normals collapse to three, one per axis,
                // because opposite faces give |dot| = 1.
                bool alreadyHave = unique.Any(u => AbsDot(u, n) > 0.99);
                if (!alreadyHave)
                    unique.Add(n);
            }

            return unique;
        }

        /// <summary>
        /// Returns the wall's Orientation as a unit vector, or null for non-walls and zero-length
        /// vectors.
        /// </summary>
        private static XYZ GetWallMainNormal(Element hostElem)
        {
            var wall = hostElem as Wall;
            if (wall == null)
                return null;

            // The wall's Orientation is used instead of its face normals, so the alignment test
            // for walls does not depend on which face of the wall is largest.
            var wallDir = wall.Orientation;
            if (wallDir == null)
                return null;

            var len = wallDir.GetLength();
            if (len < 1e-9)
                return null;

            return new XYZ(wallDir.X / len, wallDir.Y / len, wallDir.Z / len);
        }

        /// <summary>
        /// Tests membership by comparing the element's category id with the walls built-in
        /// category.
        /// </summary>
        private static bool IsWall(Element hostElem)
        {
            if (hostElem?.Category == null)
                return false;

            // Comparing category ids means any element in the Walls category passes, but
            // GetWallMainNormal still needs an actual Wall object, otherwise that host is skipped.
            return hostElem.Category.Id.ValueToLong() == (long)BuiltInCategory.OST_Walls;
        }

        /// <summary>
        /// Веса категорий. Чем больше вес, тем "важнее" этот хост в выборе DS.
        /// </summary>
        private static double GetCategoryWeight(Element hostElem, bool dsIsVertical)
        {
            if (hostElem?.Category == null)
                return 1.0;

            // User-defined categories have ids that match no built-in value, so they fall through
            // to the default weight of 1.0.
            var catId = (BuiltInCategory)hostElem.Category.Id.ValueToLong();

            // The weights run from 0.5 to 2.0, so category can change the ranking by at most a
            // factor of four against the normal alignment.
            if (dsIsVertical)
            {
                switch (catId)
                {
                    case BuiltInCategory.OST_Walls:
                    case BuiltInCategory.OST_StructuralColumns:
                        return 2.0;
                    case BuiltInCategory.OST_StructuralFraming:
                        return 1.5;
                    case BuiltInCategory.OST_Floors:
                    case BuiltInCategory.OST_StructuralFoundation:
                        return 0.5;
                    default:
                        return 1.0;
                }
            }
            else
            {
                // With this table, floors and foundations weigh 2.0, framing 1.5, walls and
                // columns 0.5, and every other category 1.0.
                switch (catId)
                {
                    case BuiltInCategory.OST_Floors:
                    case BuiltInCategory.OST_StructuralFoundation:
                        return 2.0;
                    case BuiltInCategory.OST_StructuralFraming:
                        return 1.5;
                    case BuiltInCategory.OST_Walls:
                    case BuiltInCategory.OST_StructuralColumns:
                        return 0.5;
                    default:
                        return 1.0;
                }
            }
        }


        /// <summary>
        /// Вспомогательный класс: кэш геометрии DS.
        /// </summary>
        private class DsInfo
        {
            public Element Element { get; }
            public List<Solid> Solids { get; }
            public BoundingBoxXYZ BBox { get; }

            /// <summary>
            /// The geometry is built once before matching and reused for every host comparison, so
            /// element geometry is not fetched again inside the loops.
            /// </summary>
            public DsInfo(Element element, List<Solid> solids, BoundingBoxXYZ bbox)
            {
                Element = element;
                // A null solid list becomes an empty one, which the filter in Execute then rejects
                // because it needs at least one solid.
                Solids = solids ?? new List<Solid>();
                BBox = bbox;
            }
        }

        /// <summary>
        /// Вспомогательный класс: кэш геометрии конструкции.
        /// </summary>
        private class HostGeomInfo
        {
            public Element HostElement { get; }
            public BoundingBoxXYZ BBox { get; }
            public List<Solid> Solids { get; }
            public List<XYZ> MainNormals { get; }

            /// <summary>
            /// Normals and solids are stored together so that both scoring branches can read them
            /// without recomputing them for each DirectShape.
            /// </summary>
            public HostGeomInfo(Element hostElement, BoundingBoxXYZ bbox, List<Solid> solids, List<XYZ> mainNormals)
            {
                HostElement = hostElement;
                BBox = bbox;
                Solids = solids ?? new List<Solid>();
                MainNormals = mainNormals ?? new List<XYZ>();
            }
        }
    }
}
