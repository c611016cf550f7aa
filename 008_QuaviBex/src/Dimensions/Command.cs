/*
 * Implements a Revit external command that checks plugin access, asks the user to pick section
 * views and annotation styles in a dialog, and then annotates each chosen section. For every view,
 * ProcessView collects model lines, groups them by direction and places one linear dimension chain
 * per group. Depending on the dialog options it can also place rebar-set dimensions, rebar tags,
 * break lines and spot elevations. Geometry references come from TryGetReferenceForLine, which
 * walks element geometry until an edge or curve matches a collected line. A single StringBuilder
 * log is shared across all views and written to a file at the end.
 */
#nullable disable
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI;
    using QuaviBex.RevitCommon;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Interop;

    namespace QuaviBex.Dimensions
    {
        /// <summary>
        /// Manual transaction mode means the command must open and commit its own transactions,
        /// which ProcessView does once per kind of annotation and per view.
        /// </summary>
        [Transaction(TransactionMode.Manual)]
        [Regeneration(RegenerationOption.Manual)]
        public class Command : IExternalCommand
        {
        /// <summary>
        /// Runs the access check, the document check and the non-empty view and style lists in that
        /// order, shows the dialog, and then processes the selected views one after another.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The header built here is used only by the access-denied dialog; the later dialogs
            // use a fixed caption.
            var dialogHeader = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle("View Design", typeof(Command).Assembly);
            // The access check comes before the document is touched, so a refused user sees the
            // message and gets Cancelled without any change to the model.
            if (!QuaviBex.Abstractions.QuaviBexRuntime.TryRequirePluginAccess(typeof(Command).Assembly, "view-design", out _, out var entitlementMessage))
            {
                message = entitlementMessage;
                TaskDialog.Show(dialogHeader, entitlementMessage);
                return Result.Cancelled;
            }

            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null)
            {
                // With no open document there is nothing to annotate, so the command reports
                // Failed and sets the message Revit shows to the user.
                message = "Нет активного документа.";
                return Result.Failed;
            }

            var doc = uiDoc.Document;

            // Собираем все виды типа Section (РАЗРЕЗ)
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(v => !v.IsTemplate)           // обычные виды, не шаблоны
                .Cast<View>()
                .OrderBy(v => v.Name)
                .ToList();

            // When the project has no non-template sections, the command returns Succeeded rather
            // than Failed because nothing went wrong; it only had no work to do.
            if (views.Count == 0)
            {
                TaskDialog.Show("CollectLinesDim", "В документе нет видов типа Разрез (Section), доступных для оформления.");
                return Result.Succeeded;
            }

            // Доступные стили линейных размеров в документе
            var dimTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .Where(dt => dt.StyleType == DimensionStyleType.Linear)
                .OrderBy(dt => dt.Name)
                .ToList();

            // The dialog needs at least one linear dimension style to offer. Tag types and spot
            // dimension types, by contrast, may be empty lists.
            if (dimTypes.Count == 0)
            {
                TaskDialog.Show("CollectLinesDim", "В документе нет доступных стилей линейных размеров.");
                return Result.Succeeded;
            }

            // Доступные типы марок (FamilySymbol категории RebarTags)
            var tagTypes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_RebarTags)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(tt => tt.Name)
                .ToList();

            // Доступные типы высотных отметок-размеров
            var spotDimTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(SpotDimensionType))
                .Cast<SpotDimensionType>()
                .OrderBy(st => st.Name)
                .ToList();

            // Диалог выбора видов и параметров оформления
            var wnd = new SectionViewsWindow(views, dimTypes, tagTypes, spotDimTypes);
            var uiapp = commandData.Application;
            var hwndMain = uiapp.MainWindowHandle;

            var helper = new WindowInteropHelper(wnd);
            // Setting Revit's main window as owner keeps the WPF dialog modal on top of the Revit
            // window.
            helper.Owner = hwndMain;

            // ShowDialog returns a nullable bool, so anything other than true (closed or
            // cancelled) ends the command, as does an empty view selection.
            var dlgResult = wnd.ShowDialog();
            if (dlgResult != true || wnd.SelectedViews == null || !wnd.SelectedViews.Any())
                return Result.Succeeded;


            // One log collects lines from every processed view; each line carries the view name as
            // a prefix, added in ProcessView.
            var log = new StringBuilder();

            foreach (var v in wnd.SelectedViews)
            {
                // Each view is handled completely, and its transactions are committed, before the
                // next one starts.
                ProcessView(uiDoc, v, log, wnd);
            }

            // The log is written once after all views are done. If writing fails, the returned
            // error text is shown in place of a path.
            var logPath = SaveLogToFile(log);

            TaskDialog.Show(
                "CollectLinesDim",
                $"Размерные цепочки созданы.\n" +
                $"Обработано видов: {wnd.SelectedViews.Count}\n" +
                $"Лог:\n{logPath}"
            );

            return Result.Succeeded;
        }
        
        // ---------- ОБРАБОТКА ОДНОГО РАЗРЕЗА ----------------------------------

        private void ProcessView(
            UIDocument uiDoc,
            View view,
            StringBuilder log,
            SectionViewsWindow wnd)
        {
            // This local helper drops null and whitespace-only messages and tags every kept line
            // with the view name. The same delegate is passed into the geometry and placement
            // helpers so that all of their messages end up in the shared log.
            void Log(string txt)
            {
                if (!string.IsNullOrWhiteSpace(txt))
                    log.AppendLine($"[{view.Name}] {txt}");
            }

            // The view is made active before anything is collected, so later geometry queries and
            // placements work against the displayed section.
            var doc = uiDoc.Document;

            // Активируем вид
            if (uiDoc.ActiveView.Id != view.Id)
                uiDoc.ActiveView = view;

            Log("=== Dimension by CollectLines ===");
            Log($"Вид: \"{view.Name}\" (Id {view.Id.ValueToLong()}), DetailLevel = {view.DetailLevel}");

            // Собираем элементы
            double minLenInternal = wnd.MinLengthMm / 304.8;

            // The dialog's minimum length is given in millimetres and converted to Revit's
            // internal feet by dividing by 304.8. For example, 150 mm becomes about 0.492 ft
            // before it is passed to the collector.
            IList<Geometry.LineItem> items =
                Geometry.CollectLines.Collect(
                    doc,
                    view,
                    minLenInternal,
                    wnd.SelectedCategories,
                    msg => Log(msg)
                );

            // Rebar lines are grouped by element here, before items is reassigned by the gap and
            // length filter below. The set dimensions and tags therefore see every collected rebar
            // line, not just the filtered ones. ToDictionary copies the lists, so the later
            // reassignment does not change them.
            Dictionary<ElementId, List<Geometry.LineItem>> setBarLines =
                items
                .Where(i => i.SourceKind == Geometry.LineSourceKind.Rebar
                         || i.SourceKind == Geometry.LineSourceKind.RebarInSystem)
                .GroupBy(i => i.ElementId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Диагностика: сколько LineItem — это арматура
            int rebarLineCount = items.Count(i =>
                i.SourceKind == Geometry.LineSourceKind.Rebar ||
                i.SourceKind == Geometry.LineSourceKind.RebarInSystem);

            // The rebar count is logged for diagnostics only; it does not affect which groups are
            // dimensioned.
            Log($"После CollectLines: всего LineItem = {items.Count}, из них арматура = {rebarLineCount}");

            // Пост-фильтрация по пересечениям по линии и минимальной длине (в FEET)
            double minLengthFt = 30.0; // 30 фт ~ 9.14 м
            // From here on, items holds only the filtered lines, and only the direction groups are
            // built from it. The 30 ft value is passed in internal units, unlike the earlier
            // millimetre minimum.
            items = Geometry.CollectLines.FilterByGapAndLength(items, view, minLengthFt);

            // Группировка по направлению
            double tolDeg = 10.0;
            // Lines whose directions differ by no more than 10 degrees are treated as one group,
            // and each group becomes at most one dimension chain.
            IList<Geometry.DirectionGroup> groups =
                Geometry.CollectLines.GroupByDirection(items, view, angleToleranceDeg: tolDeg);

            Log($"Групп по направлению: {groups.Count}");
            for (int i = 0; i < groups.Count; i++)
                Log($"  Группа {i + 1}: линий = {groups[i].Items.Count}");

            // ---------------- ТРАНЗАКЦИЯ: РАЗМЕРЫ ----------------
            using (Transaction t2 = new Transaction(doc, "Dimensions from CollectLines - " + view.Name))
            {
                // All group dimensions for this view are created inside one transaction and
                // committed together.
                t2.Start();

                int dimCount = 0;

                foreach (var g in groups)
                {
                    // A chain needs at least two references, so groups with a single line are
                    // skipped before any geometry is queried.
                    if (g.Items.Count < 2)
                        continue;

                    var refs = new List<Reference>();
                    foreach (var it in g.Items)
                    {
                        // Lines whose geometry cannot be matched to a Reference are silently
                        // dropped, which can shrink a valid group below two.
                        var r = TryGetReferenceForLine(doc, view, it);
                        if (r != null)
                            refs.Add(r);
                    }

                    if (refs.Count < 2)
                    {
                        Log("Группа пропущена: меньше 2 валидных Reference.");
                        continue;
                    }

                    // The dimension count rises only when NewDimension actually returned an
                    // element; a failed style change still counts as created.
                    if (CreateDimensionForGroup(doc, view, g, refs, wnd.SelectedDimensionType, Log))
                        dimCount++;
                }

                t2.Commit();

                Log($"Создано размеров: {dimCount}");
            }

            // Отдельная транзакция: размеры на арматурные наборы
            if (wnd.AddSetDimensions)
            {
                // Set dimensions go into a separate transaction, so they are committed
                // independently of the group dimensions above.
                using (Transaction tSets = new Transaction(doc, "Dimensions for rebar sets - " + view.Name))
                {
                    tSets.Start();

                    int setDimCount = 0;
                    foreach (var kvp in setBarLines)
                    {
                        var bar = doc.GetElement(kvp.Key);
                        if (bar == null)
                            continue;

                        int qty = GetRebarQuantity(bar);
                        // Bars with a quantity of one, including any element GetRebarQuantity
                        // cannot read, are single bars and get no set dimension.
                        if (qty <= 1)
                            continue;

                        // All collected lines of one rebar element are passed together, one per
                        // visible bar, so the dimension can run across the whole set.
                        if (TryCreateRebarSetDimension(doc, view, kvp.Value, wnd.SelectedSetDimensionType, Log))
                            setDimCount++;
                    }

                    tSets.Commit();
                    Log($"Создано размеров на наборы: {setDimCount}");
                }
            }

            // Отдельная транзакция: марки арматуры
            if (wnd.AddRebarTags)
            {
                // Tags also use their own transaction, and they work from the pre-filter rebar
                // dictionary.
                using (Transaction tTags = new Transaction(doc, "Rebar tags - " + view.Name))
                {
                    tTags.Start();

                    int tagCount = 0;
                    foreach (var kvp in setBarLines)
                    {
                        var bar = doc.GetElement(kvp.Key);
                        if (bar == null)
                            continue;

                        // Пропускаем марку для арматурных элементов из списка фильтров формы
                        if (ShouldIgnoreRebarForTagging(doc, bar, wnd.RebarShapeIgnoreFilters))
                        {
                            Log($"Марка пропущена для арматуры Id {bar.Id.ValueToLong()}: форма совпадает с фильтром.");
                            continue;
                        }

                        var lines = kvp.Value;
                        // The first collected line positions the tag head. If the list is empty,
                        // the head falls back to the model origin inside GetRebarTagHeadPosition.
                        var representative = lines?.FirstOrDefault();
                        if (TryCreateRebarTag(doc, view, bar, representative, wnd.SelectedRebarTagType, Log))
                            tagCount++;
                    }

                    tTags.Commit();
                    Log($"Создано марок на арматуру: {tagCount}");
                }
            }

            // Линии обрыва (транзакция внутри BreakLine)
            if (wnd.AddBreakLines)
            {
                // Break line placement receives the family name chosen in the dialog and returns a
                // count used only for logging.
                int breakLinesCreated = BreakLine.PlaceBreakLines(doc, view, wnd.BreakLineFamilyName, Log);
                Log($"Создано линий обрыва: {breakLinesCreated}");
            }

            // Высотные отметки
            if (wnd.AddHeightMarkers)
            {
                // Height markers are placed inside this transaction, which is committed right
                // after the helper returns its count.
                using (Transaction tHM = new Transaction(doc, "Высотные отметки - " + view.Name))
                {
                    tHM.Start();
                    int hmCount = HeightMarkers.PlaceHeightMarkers(doc, view, wnd.SelectedHeightMarkerType, Log);
                    tHM.Commit();
                    Log($"Создано высотных отметок: {hmCount}");
                }
            }
        }

        // ---------- ПОЛУЧЕНИЕ ССЫЛКИ НА КОНКРЕТНЫЙ LINE ИЗ ГЕОМЕТРИИ ЭЛЕМЕНТА ----
        /// <summary>
        /// Пытается найти Reference на линию заданного элемента с геометрией,
        /// совпадающей с item.Line. Предпочтительно возвращает Edge.Reference,
        /// иначе Curve.Reference.
        /// </summary>
        private static Reference TryGetReferenceForLine(Document doc, View view, Geometry.LineItem item)
        {
            // The element is looked up again from the line's id because references have to come
            // from the element's own geometry, not from the collected copy of the line.
            var elem = doc.GetElement(item.ElementId);
            if (elem == null)
                return null;

            // ComputeReferences is required for edges and curves to carry a Reference. Passing the
            // view returns the geometry as this section shows it, and non-visible objects are
            // included so hidden edges can still match.
            var opt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                View = view
            };

            GeometryElement ge;
            try
            {
                // If retrieving the geometry throws, the line is treated as having no reference
                // instead of aborting the whole view.
                ge = elem.get_Geometry(opt);
            }
            catch
            {
                return null;
            }

            if (ge == null)
                return null;

            Line target = item.Line;
            // The tolerance is in feet, so endpoints must match almost exactly. A line rebuilt or
            // trimmed by the collector will not match and gets no reference.
            double tol = 1e-6;

            return FindReferenceInGeometry(ge, target, tol);
        }

        /// <summary>
        /// Searches the geometry depth first and returns the first reference whose line matches the
        /// target. Instance geometry and nested geometry elements are searched recursively; null is
        /// returned when nothing matches.
        /// </summary>
        private static Reference FindReferenceInGeometry(GeometryElement geomElem, Line target, double tol)
        {
            foreach (var obj in geomElem)
            {
                if (obj is GeometryInstance inst)
                {
                    // Instance geometry is already transformed into model coordinates, so it can
                    // be compared with the target line directly.
                    var instGeom = inst.GetInstanceGeometry();
                    if (instGeom == null)
                        continue;
                    var r = FindReferenceInGeometry(instGeom, target, tol);
                    if (r != null)
                        return r;
                    continue;
                }

                // For solids, only straight edges are compared. An edge's own Reference is
                // preferred, and the curve's reference is the fallback for a matching edge.
                if (obj is Solid solid && solid.Edges != null && solid.Edges.Size > 0)
                {
                    foreach (Edge ed in solid.Edges)
                    {
                        if (ed == null) continue;
                        var edLine = ed.AsCurve() as Line;
                        if (edLine == null) continue;
                        if (LinesCoincide(edLine, target, tol))
                        {
                            if (ed.Reference != null)
                                return ed.Reference;
                            if (edLine.Reference != null)
                                return edLine.Reference;
                        }
                    }
                }

                if (obj is Line ln)
                {
                    // A free-standing line in the geometry matches only if it also carries a
                    // reference; otherwise the search moves on to the next object.
                    if (LinesCoincide(ln, target, tol) && ln.Reference != null)
                        return ln.Reference;
                    continue;
                }

                if (obj is Curve c)
                {
                    var ln2 = c as Line;
                    if (ln2 != null && LinesCoincide(ln2, target, tol) && ln2.Reference != null)
                        return ln2.Reference;
                    continue;
                }

                // Nested geometry elements are searched the same way, and their first match ends
                // the search.
                if (obj is GeometryElement geoChild)
                {
                    var r = FindReferenceInGeometry(geoChild, target, tol);
                    if (r != null)
                        return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Two lines coincide when their endpoints match pairwise in either order. A line from
        /// (0,0,0) to (1,0,0) matches one from (1,0,0) to (0,0,0), but not a collinear line from
        /// (0,0,0) to (2,0,0).
        /// </summary>
        private static bool LinesCoincide(Line a, Line b, double tol)
        {
            var a0 = a.GetEndPoint(0);
            var a1 = a.GetEndPoint(1);
            var b0 = b.GetEndPoint(0);
            var b1 = b.GetEndPoint(1);

            bool direct = PointsEqual(a0, b0, tol) && PointsEqual(a1, b1, tol);
            bool rev = PointsEqual(a0, b1, tol) && PointsEqual(a1, b0, tol);

            return direct || rev;
        }

        private static bool PointsEqual(XYZ p, XYZ q, double tol)
        {
            // Distance is measured in internal feet against the caller's tolerance.
            return p.DistanceTo(q) <= tol;
        }

        /// <summary>
        /// Количество экземпляров арматурного элемента (для Rebar и RebarInSystem).
        /// </summary>
        private static int GetRebarQuantity(Element bar)
        {
            // The result is never below 1, so a quantity of 0 reads as a single bar and its set is
            // skipped by the caller.
            if (bar is Rebar rebar)
                return Math.Max(1, rebar.Quantity);

            if (bar is RebarInSystem sys)
            {
                // If reading the quantity of a bar in an area or path system throws, the bar is
                // treated as a single bar.
                try { return Math.Max(1, sys.Quantity); }
                catch { return 1; }
            }

            return 1;
        }

                /// <summary>
        /// Создаёт линейный размер на набор арматурных стержней: по одной ссылке на каждый стержень,
        /// размерная линия проходит поперёк набора от крайнего до крайнего стержня со смещением вдоль стержней.
        /// </summary>
        private static bool TryCreateRebarSetDimension(
            Document doc,
            View view,
            IList<Geometry.LineItem> items,
            DimensionType dimType,
            Action<string> Log)
        {
            // A set dimension needs at least two bar lines; the first one fixes the direction
            // along the bars.
            if (items == null || items.Count < 2)
                return false;

            // Берём базовую линию (для направления и смещения)
            var line0 = items[0].Line;
            if (line0 == null)
                return false;

            // The cross product of the view direction and the bar direction gives the in-plane
            // direction across the set. If the bar points along the view direction, the product is
            // zero and the code falls back to crossing with world Z. A vertical bar in that case
            // gives zero again, and no dimension is made.
            XYZ viewDir = view.ViewDirection.Normalize();

            // Направление вдоль стержня
            XYZ dirAlong = (line0.GetEndPoint(1) - line0.GetEndPoint(0)).Normalize();

            // Направление поперёк набора (в плоскости вида)
            XYZ lateralDir = viewDir.CrossProduct(dirAlong);
            if (lateralDir.IsZeroLength())
            {
                lateralDir = dirAlong.CrossProduct(XYZ.BasisZ);
                if (lateralDir.IsZeroLength())
                    return false;
            }
            lateralDir = lateralDir.Normalize();

            // Собираем уникальные ссылки (по стабильному представлению) и положение середины каждой линии
            var uniqueRefs = new List<(Reference R, double PEl, XYZ Pel)>();
            // Different bar lines can resolve to the same geometric reference. Deduplicating by
            // stable representation keeps that reference from being appended to the dimension
            // twice.
            var seenStable = new HashSet<string>(StringComparer.Ordinal);

            foreach (var item in items)
            {
                var rs = TryGetReferenceForLine(doc, view, item);
                if (rs == null)
                    continue;
                string stable = rs.ConvertToStableRepresentation(doc);
                if (seenStable.Contains(stable))
                    continue;

                var l = item.Line;
                XYZ pMid = 0.5 * (l.GetEndPoint(0) + l.GetEndPoint(1));
                // Each bar is ranked by where its midpoint projects onto the across direction, and
                // that value is used for sorting.
                double pEl = pMid.DotProduct(lateralDir);
                uniqueRefs.Add((rs, pEl, pMid));
                seenStable.Add(stable);
            }

            if (uniqueRefs.Count < 2)
            {
                Log?.Invoke("TryCreateRebarSetDimension: недостаточно Reference для набора.");
                return false;
            }

            // Сортируем стержни по положению поперёк набора
            uniqueRefs.Sort((a, b) => a.PEl.CompareTo(b.PEl));

            // Крайние положения набора
            double minProj = uniqueRefs[0].PEl;
            // After sorting, the first and last entries are the outermost bars of the set.
            double maxProj = uniqueRefs[^1].PEl;

            // Опорная точка для проекции вдоль lateralDir
            XYZ referencePoint = uniqueRefs[0].Pel;

            // The reference point is the first sorted bar, so p0 equals minProj and start lands on
            // that bar's midpoint. For example, projections of 2, 3 and 5 give a start at the bar
            // with projection 2 and an end 3 ft away along lateralDir.
            double p0 = referencePoint.DotProduct(lateralDir);

            XYZ start = referencePoint + lateralDir * (minProj - p0);
            XYZ end = referencePoint + lateralDir * (maxProj - p0);

            // Размерная линия смещается вдоль стержней
            const double aerialOffsetInternal = 0.1; // ~30 мм
            // The line is shifted by 0.1 ft (about 30.5 mm) along the bars, so it does not sit
            // exactly on the bar midpoints.
            XYZ offsetVec = dirAlong * aerialOffsetInternal;

            XYZ startDim = start + offsetVec;
            XYZ endDim = end + offsetVec;

            var refArray = new ReferenceArray();
            foreach (var r in uniqueRefs)
                refArray.Append(r.R);

            var dimLine = Line.CreateBound(startDim, endDim);

            // NewDimension takes one reference per unique bar, in sorted order. It may return null
            // or throw, and a throw is not caught here.
            var dim = doc.Create.NewDimension(view, dimLine, refArray);
            if (dim == null)
            {
                Log?.Invoke("TryCreateRebarSetDimension: NewDimension вернул null.");
                return false;
            }

            // Устанавливаем тип размера (если нужно)
            if (dimType != null && dim.DimensionType.Id != dimType.Id)
            {
                // A style that cannot be applied is logged and the default style is kept; the
                // dimension still counts as created.
                try
                {
                    dim.ChangeTypeId(dimType.Id);
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"Не удалось применить стиль размера для набора {dimType.Name}: {ex.Message}");
                }
            }

            Log?.Invoke($"Создан размер на набор арматуры Id = {dim.Id.ValueToLong()} (точек: {uniqueRefs.Count})");

            return true;
        }

        // ---------- СОЗДАНИЕ МАРКИ НА АРМАТУРНЫЙ ЭЛЕМЕНТ (Rebar / RebarInSystem) ----------
        /// <summary>
        /// Создаёт independent-марку для арматурного элемента с отступом 150 мм вдоль правого направления вида.
        /// </summary>
        private static bool TryCreateRebarTag(
            Document doc,
            View view,
            Element bar,
            Geometry.LineItem representativeLine,
            FamilySymbol tagType,
            Action<string> Log)
        {
            if (bar == null || view == null)
                return false;

            // Reference строим на уровне элемента — этого достаточно для IndependentTag
            var rsBar = new Reference(bar);

            // Точка головки марки: середина представительной линии, смещённая вправо на 150 мм.
            var head = GetRebarTagHeadPosition(representativeLine?.Line, view);

            // The tag is created on an element-level reference to the bar, with a leader, and is
            // added by category. It is placed at the head point computed above.
            IndependentTag tag = null;
            try
            {
                tag = IndependentTag.Create(
                    doc,
                    view.Id,
                    rsBar,
                    addLeader: true,
                    tagMode: TagMode.TM_ADDBY_CATEGORY,
                    tagOrientation: TagOrientation.Horizontal,
                    point: head);
            }
            catch (Exception ex)
            {
                // A failure while creating the tag is logged, and that bar is skipped without
                // stopping the rest of the loop.
                Log?.Invoke($"Не удалось создать марку арматуры для Id {bar.Id.ValueToLong()}: {ex.Message}");
                return false;
            }

            if (tag == null)
            {
                Log?.Invoke($"IndependentTag.Create вернул null для арматуры Id {bar.Id.ValueToLong()}.");
                return false;
            }

            // Меняем тип марки на выбранный
            if (tagType != null && tagType.Id != tag.GetTypeId())
            {
                // The new tag starts with whatever type the category mode chose and is switched to
                // the user's type only when the two differ.
                try
                {
                    tag.ChangeTypeId(tagType.Id);
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"Не удалось применить тип марки {tagType.Name}: {ex.Message}");
                }
            }

            // Включаем выноску
            tag.HasLeader = true;
            // Setting a free leader end can throw for some tags. That case is ignored, and the tag
            // still counts as created.
            try
            {
                // Свободный конец выноски
                tag.LeaderEndCondition = LeaderEndCondition.Free;
            }
            catch
            {
                // свойства могут отсутствовать — тихо пропускаем
            }

            Log?.Invoke($"Создана марка арматуры Id = {tag.Id.ValueToLong()} для элемента {bar.Id.ValueToLong()}");
            return true;
        }

                /// <summary>
        /// Точка головки марки для арматурного элемента: середина представительной линии, смещённая
        /// на 150 мм вдоль правого направления вида.
        /// </summary>
        private static XYZ GetRebarTagHeadPosition(Line line, View view)
        {
            // Середина представительной линии — или начало координат, если линия отсутствует
            XYZ mid = line != null
                ? line.Evaluate(0.5, true)
                : XYZ.Zero;

            // Правое направление вида (с защитным fallback'ом)
            XYZ view_Right = view.RightDirection;
            // The right direction falls back first to the view direction crossed with Z, then to
            // world X, so the offset direction is never zero.
            if (view_Right == null || view_Right.IsZeroLength())
                view_Right = view.ViewDirection.CrossProduct(XYZ.BasisZ);
            if (view_Right == null || view_Right.IsZeroLength())
                view_Right = XYZ.BasisX;
            view_Right = view_Right.Normalize();

            // The value equals 150 divided by 304.8, which is the 150 mm offset expressed in feet.
            const double aerialOffsetRebarTag = 0.49212598425196846; // 150 мм
            return mid + view_Right.Multiply(aerialOffsetRebarTag);
        }

        /// <summary>
        /// Должна ли марка для этого арматурного элемента быть пропущена на основе списка фильтров формы арматуры.
        /// </summary>
        private static bool ShouldIgnoreRebarForTagging(Document doc, Element bar, IList<string> filters)
        {
            // With no filters, or a shape name that cannot be read, the bar is never skipped.
            if (doc == null || bar == null || filters == null || filters.Count == 0)
                return false;

            string shapeName = GetRebarShapeName(doc, bar);
            if (string.IsNullOrWhiteSpace(shapeName))
                return false;

            // The match is a case-insensitive substring test. A filter "21" matches a shape named
            // "Shape 21", and an empty filter string matches any named shape because IndexOf of an
            // empty string returns 0.
            return filters.Any(f => shapeName.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Название формы арматуры по параметру, хранящему ElementId формы.
        /// </summary>
        private static string GetRebarShapeName(Document doc, Element bar)
        {
            // The shape is read as an ElementId from the built-in parameter with this numeric id.
            // A missing parameter, an unexpected storage type or an invalid id all give null.
            Parameter param = bar.get_Parameter((BuiltInParameter)(-1017015));
            if (param == null || param.StorageType != StorageType.ElementId)
                return null;

            ElementId id = param.AsElementId();
            if (id == null || id == ElementId.InvalidElementId)
                return null;

            Element shapeElem = doc.GetElement(id);
            return shapeElem != null ? shapeElem.Name : null;
        }



        // ---------- СОЗДАНИЕ РАЗМЕРА ДЛЯ ОДНОЙ ГРУППЫ ----------------------------

        private static bool CreateDimensionForGroup(
            Document doc,
            View view,
            Geometry.DirectionGroup group,
            IList<Reference> refs,
            DimensionType dimensionType,
            Action<string> Log)
        {
            // This returns false without creating anything when it gets fewer than two references.
            // All given references go into the chain, even though the line is clipped later.
            if (group == null || group.Items == null)
                return false;
            if (refs == null || refs.Count < 2)
                return false;

            // ReferenceArray
            var arr = new ReferenceArray();
            foreach (var r in refs)
                arr.Append(r);

            // Ось размера: Dir3D группы — в плоскости вида поперёк её линий
            XYZ viewDir = view.ViewDirection.Normalize();

            // The group direction is the axis the chain measures along. lateralDir, which lies in
            // the view plane, is used only to push the line off the geometry; the same fallback to
            // world Z applies.
            XYZ dirAlong = group.Dir3D.Normalize();
            // Поперечное к этой оси и вида
            XYZ lateralDir = viewDir.CrossProduct(dirAlong);
            if (lateralDir.IsZeroLength())
            {
                lateralDir = dirAlong.CrossProduct(XYZ.BasisZ);
                if (lateralDir.IsZeroLength())
                    return false;
            }
            lateralDir = lateralDir.Normalize();

            // Проекции концов и общего min/max с лин.диапазоном
            bool first = true;
            // minProj and maxProj track the span of every group endpoint projected onto the group
            // direction.
            double minProj = 0, maxProj = 0;
            XYZ referencePoint = XYZ.Zero;

            // Endpoints are projected on Dir3D, which runs across the group's lines. The first
            // endpoint becomes the anchor, so the dimension line crosses the group through it.
            foreach (var item in group.Items)
            {
                Line ln = item.Line;

                for (int i = 0; i < 2; i++)
                {
                    XYZ p = ln.GetEndPoint(i);
                    double projAlong = p.DotProduct(dirAlong);

                    if (first)
                    {
                        first = false;
                        minProj = maxProj = projAlong;
                        referencePoint = p;
                    }
                    else
                    {
                        if (projAlong < minProj) minProj = projAlong;
                        if (projAlong > maxProj) maxProj = projAlong;
                    }
                }
            }

            // If the group has no items, no endpoint was seen, and there is no span to dimension.
            if (first)
                return false;

            // ---------- ОГРАНИЧЕНИЕ ДЛИНЫ РАЗМЕРНОЙ ЛИНИИ ОБЛАСТЬЮ ОБРЕЗКИ ----------
            // Размерная линия не должна выходить за пределы области обрезки вида.
            double cropMinProj = minProj;
            double cropMaxProj = maxProj;

            // The crop box is applied only while it is active; otherwise the group's own span is
            // used unchanged.
            BoundingBoxXYZ bb = view.CropBox;
            if (view.CropBoxActive && bb != null)
            {
                // The crop box is stored in view-local coordinates, so all eight corners are
                // transformed to model space before they are projected.
                Transform T = bb.Transform;

                XYZ min = bb.Min;
                XYZ max = bb.Max;

                // 8 углов локальной CropBox → в мировые координаты → проекция на направление размера
                var cornersWorld = new List<XYZ>();

                for (int ix = 0; ix <= 1; ix++)
                {
                    double x = (ix == 0) ? min.X : max.X;
                    for (int iy = 0; iy <= 1; iy++)
                    {
                        double y = (iy == 0) ? min.Y : max.Y;
                        for (int iz = 0; iz <= 1; iz++)
                        {
                            double z = (iz == 0) ? min.Z : max.Z;

                            XYZ local = new XYZ(x, y, z);
                            XYZ world = T.OfPoint(local);
                            cornersWorld.Add(world);
                        }
                    }
                }

                // The crop range starts at plus and minus infinity, so the first projected corner
                // sets both bounds.
                cropMinProj = double.PositiveInfinity;
                cropMaxProj = double.NegativeInfinity;

                foreach (var wp in cornersWorld)
                {
                    double projW = wp.DotProduct(dirAlong);
                    if (projW < cropMinProj) cropMinProj = projW;
                    if (projW > cropMaxProj) cropMaxProj = projW;
                }
            }

            // Обрезаем диапазон линий группы с границами CropBox
            double pStart = Math.Max(minProj, cropMinProj);
            // The dimension span is the overlap of the group span and the crop span. For example,
            // endpoints spanning 0 to 10 and crop corners spanning -2 to 6 give a span from 0 to
            // 6; with no overlap, the check below rejects the group.
            double pEnd = Math.Min(maxProj, cropMaxProj);

            if (pEnd <= pStart + 1e-6)
            {
                Log?.Invoke("CreateDimensionForGroup: диапазон после обрезки по CropBox выродился, размер не создан.");
                return false;
            }
            // ---------- КОНЕЦ ОГРАНИЧЕНИЯ ----------

            // Опорная точка
            XYZ referencePoint0 = referencePoint;

            // As in the set dimension, positions are rebuilt from the first endpoint plus an
            // offset along the axis. This keeps the line in that endpoint's plane while its ends
            // follow the clipped span.
            double p0ref = referencePoint0.DotProduct(dirAlong);

            XYZ start = referencePoint0 + dirAlong * (pStart - p0ref);
            XYZ end = referencePoint0 + dirAlong * (pEnd - p0ref);

            // Сдвигаем линию размера поперёк направления группы,
            // чтобы она не совпадала с самими линиями.
            const double aerialOffsetInternal = 0.1; // ~30 мм
            // A 0.1 ft shift sideways keeps the dimension line from lying exactly on the lines it
            // measures.
            XYZ offsetVec = lateralDir * aerialOffsetInternal;

            XYZ startDim = start + offsetVec;
            XYZ endDim = end + offsetVec;

            var dimLine = Line.CreateBound(startDim, endDim);

            // NewDimension is called inside the caller's transaction, and a throw from it is not
            // caught here.
            var dim = doc.Create.NewDimension(view, dimLine, arr);

            if (dim == null)
            {
                Log?.Invoke("CreateDimensionForGroup: NewDimension вернул null.");
                return false;
            }

            // Устанавливаем выбранный пользователем тип линейных размеров, если передан
            if (dimensionType != null && dim.DimensionType.Id != dimensionType.Id)
            {
                try
                {
                    // As with set dimensions, a style that cannot be applied leaves the default
                    // style in place and is only logged.
                    dim.ChangeTypeId(dimensionType.Id);
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"Не удалось применить стиль размера {dimensionType.Name}: {ex.Message}");
                }
            }

            Log?.Invoke($"Создан размер Id = {dim.Id.ValueToLong()}");

            return true;
        }

        // ---------- СОХРАНЕНИЕ ЛОГА -------------------------------------------

        private static string SaveLogToFile(StringBuilder log)
        {
            try
            {
                // Logs go to a fixed folder under the user's roaming application data, which is
                // created when it is missing.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "QuaviBex_Data",
                    "Logs");

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                // File names carry a timestamp down to the second, so two runs in the same second
                // write to the same file and the later one overwrites it.
                string fileName = "CollectLinesDim_"
                                  + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                                  + ".txt";

                string path = Path.Combine(folder, fileName);
                // WriteAllText replaces any existing file and writes the whole log as UTF-8 in a
                // single call.
                File.WriteAllText(path, log.ToString(), Encoding.UTF8);
                return path;
            }
            catch
            {
                // Any I/O failure is swallowed, and this text is returned so the final dialog
                // still shows something in place of a path.
                return "(ошибка при сохранении лога)";
            }
        }
    }
}
