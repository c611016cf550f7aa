/*
 * A WPF window for a Revit add-in. It reads element and coordinate tables into polygons in metres,
 * and creates a thin extruded DirectShape in Generic Models for each planar polygon. It tags each
 * shape with its element number, its vertex list and, if a results file is given, reinforcement
 * values and a message. It can also write results onto DirectShapes already on the active view, or
 * remove the project parameter bindings. Both write paths call AddOrUpdateProjectParameters inside
 * their open transaction before setting anything, because LookupParameter finds these names on an
 * element only after they are bound. _paramSpecMap supplies each name's data type when a shared
 * definition has to be created.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ValueTuple = System.ValueTuple<int, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>>;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Autodesk.Revit.ApplicationServices;



namespace RevitDirectShape
{    
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Source of the active UI document, the document and the Revit Application object. It is
        /// set once in the constructor and read by every handler and by
        /// AddOrUpdateProjectParameters.
        /// </summary>
        private readonly UIApplication _uiapp;

        /// <summary>
        /// Maps parameter name to spec type. AddOrUpdateProjectParameters reads it only when it
        /// must create a new shared definition, and any name missing here falls back to Number.
        /// </summary>
        private Dictionary<string, ForgeTypeId> _paramSpecMap;
        // Project parameter group (where the params will appear in Properties)
        private static ForgeTypeId ProjectParameterGroup => GroupTypeId.Data;


        public MainWindow(UIApplication uiapp)
        {
            InitializeComponent();
            // The element number is stored as a Number (a double), which is why readers round it
            // back to int. Coordinates and message are text.
            _paramSpecMap = new Dictionary<string, ForgeTypeId>
            {
                { ParamElemNo,  SpecTypeId.Number }, // Revit 2022+ (ForgeTypeId)
                { ParamCoords,  SpecTypeId.String.Text },
                { ParamMessage, SpecTypeId.String.Text }
            };
            // All twelve reinforcement result names (six Full, six Strength) are numeric, so
            // SetIfExists can write them as doubles.
            foreach (var n in ParamNamesFull) _paramSpecMap[n] = SpecTypeId.Number;
            foreach (var n in ParamNamesStrength) _paramSpecMap[n] = SpecTypeId.Number;
            _uiapp = uiapp;
        }

        //Параметры
        private static readonly double FeetPerMeter = 1.0 / 0.3048;
        /// <summary>
        /// Static fields are initialized in textual order. These names and the two arrays below
        /// must stay above ParamNames, which concatenates them into 3 + 6 + 6 = 15 names; declared
        /// after it, they would still be null when it is built.
        /// </summary>
        private static readonly string ParamElemNo = "Lira.№ Элемента";
        private static readonly string ParamCoords = "Lira.Координаты";
        private static readonly string ParamMessage = "Lira.Сообщение";

        // Новые параметры, создаваемые из «Результаты ЖБ.csv»
        private static readonly string[] ParamNamesFull = {
            "Lira.AS1.Полная", "Lira.AS2.Полная", "Lira.AS3.Полная",
            "Lira.AS4.Полная", "Lira.ASW1.Полная", "Lira.ASW2.Полная"
        };
        /// <summary>
        /// Same six keys as ParamNamesFull. The write loops below address both sets by literal
        /// strings that must match these entries exactly.
        /// </summary>
        private static readonly string[] ParamNamesStrength = {
            "Lira.AS1.Прочность", "Lira.AS2.Прочность", "Lira.AS3.Прочность",
            "Lira.AS4.Прочность", "Lira.ASW1.Прочность", "Lira.ASW2.Прочность"
        };

        // Все имена, которые нужно создать при сборке
        private static readonly string[] ParamNames =
            new[] { ParamElemNo, ParamCoords, ParamMessage }
            .Concat(ParamNamesFull)
            .Concat(ParamNamesStrength)
            .ToArray();

        // Удалить параметеры проекта
        private void RemoveParamsBtn_Click(object sender, RoutedEventArgs e)
        {
            // With no open document the click does nothing and shows no message.
            var doc = _uiapp.ActiveUIDocument?.Document;
            if (doc == null) return;

            // восстанавливаем карту типов (как раньше)
            _paramSpecMap = new Dictionary<string, ForgeTypeId>
            {
                { ParamElemNo,  SpecTypeId.Number },
                { ParamCoords,  SpecTypeId.String.Text },
                { ParamMessage, SpecTypeId.String.Text }
            };
            // Resets the type map to the same content the constructor builds, so a later build
            // creates definitions with those types.
            foreach (var n in ParamNamesFull) _paramSpecMap[n] = SpecTypeId.Number;
            foreach (var n in ParamNamesStrength) _paramSpecMap[n] = SpecTypeId.Number;

            try
            {
                // Binding changes modify the document, so they must run inside a started
                // transaction. Any exception from Start, removal or Commit lands in the catch
                // below and is shown in full.
                using (var t = new Transaction(doc, "Удалить параметры проекта (Generic Models)"))
                {
                    t.Start();
                    // Removes every binding whose name is one of the 15 in ParamNames, duplicates
                    // included.
                    RemoveProjectParameters(doc, ParamNames);
                    t.Commit();
                }
                MessageBox.Show("Параметры удалены.", "Готово");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка удаления параметров");
            }
        }

        //Запись результатов ЖБ
        private void WriteResultsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Текущий документ и вид
            var uidoc = _uiapp.ActiveUIDocument;
            // Both the document and the active view are required, because the collector below is
            // scoped to this view's id.
            var doc = uidoc?.Document;
            var view = uidoc?.ActiveView;
            if (doc == null || view == null)
            {
                MessageBox.Show("Нет активного документа или вида.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Файл рез-ов ЖБ
            var path = RcbPathBox.Text?.Trim();
            // A null text box value becomes a null path after ?.Trim(), which IsNullOrWhiteSpace
            // also rejects, so only an existing file passes.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Укажите корректный путь к «Результаты ЖБ» (CSV/XLSX).", "Нет файла", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Читаем рез-ы ЖБ
                var map = RcbResultsCSV.Load(path, out var warnings);

                // Warnings are only displayed. Processing continues with whatever rows the loader
                // returned in map.
                if (warnings.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warnings), "Предупреждения CSV/XLSX");

                // skipped counts hidden shapes, shapes with no usable number and numbers absent
                // from the results map. fixedFromAppData counts numbers written back from
                // ApplicationDataId.
                int updated = 0, skipped = 0, fixedFromAppData = 0;

                // One transaction covers both the parameter binding and all writes. An exception
                // anywhere leaves Commit unreached and goes to the outer catch.
                using (var t = new Transaction(doc, "Запись «Результаты ЖБ» (видимые на текущем виде)"))
                {
                    t.Start();

                    // Гарантируем, что параметры проекта существуют
                    AddOrUpdateProjectParameters(doc, ParamNames);

                    // Берём DirectShapes, видимые на активном виде
                    var ownerViewShapes = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_GenericModel)
                        .OfClass(typeof(DirectShape))
                        .Cast<DirectShape>();

                    // The collector takes only DirectShape instances of Generic Models on the
                    // active view. IsHidden is checked as a further filter, and an exception from
                    // it counts the element as visible.
                    foreach (var ds in ownerViewShapes)
                    {
                        // 0) Пропускаем скрытые на этом виде экземпляры
                        try { if (ds.IsHidden(view)) { skipped++; continue; } }
                        catch { /* если вид не позволяет спросить — считаем элемент видимым */ }

                        // 1) Пробуем взять № Элемента из параметра; если пусто/0 — из ApplicationDataId
                        int? num = null;

                        // The stored number is read first. ApplicationDataId is the fallback.
                        var numParam = ds.LookupParameter(ParamElemNo);
                        // Only a double-stored parameter is read. A value within 1e-9 of zero
                        // counts as empty; otherwise it is rounded half away from zero, e.g. 12.5
                        // gives 13 and 12.49 gives 12.
                        if (numParam != null && numParam.StorageType == StorageType.Double)
                        {
                            double d = numParam.AsDouble();
                            if (Math.Abs(d) > 1e-9)
                                num = (int)Math.Round(d, MidpointRounding.AwayFromZero);
                        }

                        // BuildBtn writes the number into ApplicationDataId as an invariant digit
                        // string, e.g. "57". When the parameter was empty, the parsed 57 is used
                        // and also written back as 57.0, if the parameter is writable, so the next
                        // run reads it directly.
                        if (num == null && int.TryParse(ds.ApplicationDataId, out var numFromAppData))
                        {
                            num = numFromAppData;
                            if (numParam != null && !numParam.IsReadOnly && numParam.StorageType == StorageType.Double)
                            {
                                numParam.Set((double)numFromAppData);
                                fixedFromAppData++;
                            }
                        }

                        // A shape with no number from either source is skipped, and so is one
                        // whose number has no entry in the results map.
                        if (num == null) { skipped++; continue; }

                        // 2) Есть ли такой номер в CSV?
                        if (!map.TryGetValue(num.Value, out var rc)) { skipped++; continue; }

                        // 3) Записываем значения
                        if (rc.Full != null)
                        {
                            // SetIfExists ignores null values, so an empty result cell leaves the
                            // existing parameter value unchanged.
                            SetIfExists(ds, "Lira.AS1.Полная", rc.Full.AS1);
                            SetIfExists(ds, "Lira.AS2.Полная", rc.Full.AS2);
                            SetIfExists(ds, "Lira.AS3.Полная", rc.Full.AS3);
                            SetIfExists(ds, "Lira.AS4.Полная", rc.Full.AS4);
                            SetIfExists(ds, "Lira.ASW1.Полная", rc.Full.ASW1);
                            SetIfExists(ds, "Lira.ASW2.Полная", rc.Full.ASW2);
                        }
                        // Strength values are handled independently of Full. An entry may carry
                        // either half, both or neither.
                        if (rc.Strength != null)
                        {
                            SetIfExists(ds, "Lira.AS1.Прочность", rc.Strength.AS1);
                            SetIfExists(ds, "Lira.AS2.Прочность", rc.Strength.AS2);
                            SetIfExists(ds, "Lira.AS3.Прочность", rc.Strength.AS3);
                            SetIfExists(ds, "Lira.AS4.Прочность", rc.Strength.AS4);
                            SetIfExists(ds, "Lira.ASW1.Прочность", rc.Strength.ASW1);
                            SetIfExists(ds, "Lira.ASW2.Прочность", rc.Strength.ASW2);
                        }

                        // Сообщение — приоритет Full над Strength
                        string msg = rc.Full?.Message;
                        // Full's message wins unless it is null or whitespace. For example, Full "
                        // " with Strength "X" gives "X".
                        if (string.IsNullOrWhiteSpace(msg)) msg = rc.Strength?.Message;
                        var msgParam = ds.LookupParameter(ParamMessage);
                        // A blank message is never written, so a previous message on the element
                        // survives.
                        if (msgParam != null && !msgParam.IsReadOnly &&
                            msgParam.StorageType == StorageType.String &&
                            !string.IsNullOrWhiteSpace(msg))
                        {
                            msgParam.Set(msg);
                        }

                        // Counts every shape that matched a results entry, even if every value in
                        // it was null and nothing was set.
                        updated++;
                    }

                    t.Commit();
                }

                // The summary appears only after Commit succeeded.
                MessageBox.Show(
                    $"Обновлено элементов: {updated}\n" +
                    $"Пропущено: {skipped}\n" +
                    $"Восстановлено № Элемента из ApplicationDataId: {fixedFromAppData}",
                    "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches loader exceptions as well as Revit ones. The transaction was not
                // committed in that case.
                MessageBox.Show(ex.ToString(), "Ошибка записи результатов", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Помощник: записать double-параметр по имени, если он существует, не read-only и val != null
        private static void SetIfExists(Element e, string paramName, double? val)
        {
            // Null means the value is absent in the results, and the parameter is left untouched.
            if (val == null) return;
            var p = e.LookupParameter(paramName);
            // The value is written only to an existing, writable, double-stored parameter. Any
            // other case is skipped without notice.
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                p.Set(val.Value);
        }


        // --- Обработчик кнопки ---

        private void BuildBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when no document is open.
            var uidoc = _uiapp.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) return;

            var elemPath = ElementsPathBox.Text?.Trim();
            var coordPath = CoordsPathBox.Text?.Trim();
            // IsChecked is a nullable bool, so an indeterminate state counts as unchecked.
            bool createGroup = CreateGroupCheckBox.IsChecked == true;

            // Both paths are required. The results path is optional and checked separately below.
            if (string.IsNullOrEmpty(elemPath) || string.IsNullOrEmpty(coordPath))
            {
                MessageBox.Show("Укажите оба файла: Elements и Coords (CSV/XLSX).", "Нет файлов", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!File.Exists(elemPath) || !File.Exists(coordPath))
            {
                MessageBox.Show("Один или оба файла Elements/Coords не найдены.", "Нет файла", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This outer try covers file parsing and results loading. The inner try inside the
            // transaction handles document errors.
            try
            {
                // Parse CSV/XLSX -> polygons (metres)
                var polys = CoordsFromCSV.BuildPolygonsMeters(elemPath, coordPath, out var warnings);
                // Parse warnings are informational. Only an empty polygon list stops the build.
                if (warnings.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warnings), "CSV/XLSX предупреждения");
                // Returns before any transaction starts, so the document is untouched.
                if (polys.Count == 0)
                {
                    MessageBox.Show("Не найдено корректных полигонов.", "Нет данных", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }


                // ⬇️ НОВОЕ: загрузим результаты (если задан путь)
                Dictionary<int, RcbResultsCSV.RcPair> rcMap = null;
                // The results file is optional. An empty or nonexistent path leaves rcMap null,
                // and shapes are built without result values and with no message about it.
                var rcbPath = RcbPathBox.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(rcbPath) && File.Exists(rcbPath))
                {
                    rcMap = RcbResultsCSV.Load(rcbPath, out var rcWarns);
                    if (rcWarns.Count > 0)
                        MessageBox.Show(string.Join(Environment.NewLine, rcWarns), "Предупреждения «Результаты ЖБ»");
                }

                // Collects ids of the shapes actually created, for the group and for the final
                // count.
                var createdIds = new List<ElementId>();
                // Stays null when no group is requested. Concatenating null into the summary adds
                // nothing.
                string groupInfo = null; // будет заполнено, если создадим группу
                using (var t = new Transaction(doc, "DirectShape из CSV (Антураж)"))
                {
                    t.Start();
                    // Parameters are bound first, inside the same transaction, so that
                    // LookupParameter on each new DirectShape finds them.
                    try
                    {
                        // Create parameters as project parameters (instance & read-write)
                        AddOrUpdateProjectParameters(doc, ParamNames);

                        foreach (var tuple in polys)
                        {
                            int num = tuple.Item1;

                            // Keeps the metre values for the coordinates text and converts a copy
                            // to feet. For example (1, 2, 0) m becomes about (3.28084, 6.56168, 0)
                            // ft, since FeetPerMeter is 1 / 0.3048.
                            var ptsMeters = tuple.Item2;

                            // метры -> внутренние единицы (футы для DirectShape)
                            var pts = ptsMeters
                                .Select(p => new XYZ(p.X * FeetPerMeter, p.Y * FeetPerMeter, p.Z * FeetPerMeter))
                                .ToList();

                            // Validate planarity
                            if (!GeometryHelpers.TryGetPlane(pts, out var plane, out var err))
                            {
                                // A modal dialog is shown for each non-planar polygon, and that
                                // element is not created. The loop continues with the rest.
                                TaskDialog.Show("Неплоский контур", $"Элемент {num}: пропущен — {err}");
                                continue;
                            }

                            // Create DirectShape: OST_GenericModel, height 2 mm = 0.00656168 ft
                            var ds = GeometryHelpers.CreateDirectShapeExtrudedFromPolygon(doc, pts, BuiltInCategory.OST_GenericModel, 0.00656168);

                            // Set Lira number param
                            var pNo = ds.LookupParameter(ParamElemNo);
                            // The number is written as a double, matching its Number type;
                            // WriteResultsBtn_Click rounds it back to int.
                            if (pNo != null && !pNo.IsReadOnly && pNo.StorageType == StorageType.Double)
                                pNo.Set((double)num);

                            // Store identifiers for later updates
                            ds.ApplicationId = "RevitDirectShape";
                            // Invariant culture keeps this a plain digit string that
                            // WriteResultsBtn_Click can parse back when the number parameter is
                            // empty.
                            ds.ApplicationDataId = num.ToString(CultureInfo.InvariantCulture);

                            // Set Coordinates param: joined by \n
                            var coordsStr = string.Join("\n", ptsMeters.Select(p => string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", p.X, p.Y, p.Z)));
                            // The text holds one "x;y;z" line per vertex in the original metres
                            // with a '.' decimal point, e.g. "1.5;2;0\n3;2;0".
                            var pCoords = ds.LookupParameter(ParamCoords);
                            if (pCoords != null && !pCoords.IsReadOnly && pCoords.StorageType == StorageType.String)
                                pCoords.Set(coordsStr);

                            // ⬇️ НОВОЕ: запись результатов ЖБ для этого «Лиры №»
                            if (rcMap != null && rcMap.TryGetValue(num, out var rc))
                            {
                                // Полная модель
                                if (rc.Full != null)
                                {
                                    // Same mapping as in WriteResultsBtn_Click; the two copies
                                    // must name the same parameters.
                                    SetIfExists(ds, "Lira.AS1.Полная", rc.Full.AS1);
                                    SetIfExists(ds, "Lira.AS2.Полная", rc.Full.AS2);
                                    SetIfExists(ds, "Lira.AS3.Полная", rc.Full.AS3);
                                    SetIfExists(ds, "Lira.AS4.Полная", rc.Full.AS4);
                                    SetIfExists(ds, "Lira.ASW1.Полная", rc.Full.ASW1);
                                    SetIfExists(ds, "Lira.ASW2.Полная", rc.Full.ASW2);
                                }
                                // Прочность
                                if (rc.Strength != null)
                                {
                                    SetIfExists(ds, "Lira.AS1.Прочность", rc.Strength.AS1);
                                    SetIfExists(ds, "Lira.AS2.Прочность", rc.Strength.AS2);
                                    SetIfExists(ds, "Lira.AS3.Прочность", rc.Strength.AS3);
                                    SetIfExists(ds, "Lira.AS4.Прочность", rc.Strength.AS4);
                                    SetIfExists(ds, "Lira.ASW1.Прочность", rc.Strength.ASW1);
                                    SetIfExists(ds, "Lira.ASW2.Прочность", rc.Strength.ASW2);
                                }
                                // Сообщение (то, что парсер положил в Message)
                                string msg = rc.Full?.Message;
                                // Full's message wins unless it is blank, as in the
                                // results-writing handler.
                                if (string.IsNullOrWhiteSpace(msg)) msg = rc.Strength?.Message;

                                var msgParam = ds.LookupParameter(ParamMessage);
                                if (msgParam != null && !msgParam.IsReadOnly &&
                                    msgParam.StorageType == StorageType.String &&
                                    !string.IsNullOrWhiteSpace(msg))
                                {
                                    msgParam.Set(msg);
                                }
                            }

                            // Only shapes that passed the plane check reach this point, so the
                            // count can be lower than polys.Count.
                            createdIds.Add(ds.Id);
                        }

                        // 🔹 Обёртка в группу, если выбрано и есть что группировать
                        if (createGroup && createdIds.Count > 0)
                        {
                            // A failed group is reported in the summary instead of aborting. The
                            // shapes and parameters are still committed.
                            try
                            {
                                // The group type is renamed with the current time to tell runs
                                // apart; a failed rename is ignored.
                                var group = doc.Create.NewGroup(createdIds);
                                // необязательно: переименуем сам тип группы для удобства
                                try { group.GroupType.Name = $"RevitDirectShape {DateTime.Now:yyyyMMdd HHmmss}"; } catch { /* имя занято/не важно */ }
                                groupInfo = $"\nСоздана группа: {createdIds.Count} элемент(ов).";
                            }
                            catch (Exception exg)
                            {
                                groupInfo = "\nГруппа не создана: " + exg.Message;
                            }
                        }

                        // Commits shapes, bindings, values and any group together.
                        t.Commit();
                    }
                    catch (Exception exi)
                    {
                        // Rolls back everything from this run, the parameter bindings included,
                        // and returns before the summary.
                        t.RollBack();
                        MessageBox.Show(exi.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                MessageBox.Show(
                    $"Готово: создано DirectShape: {createdIds.Count}, параметры записаны." + groupInfo,
                    "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reached for file parsing or results-loading errors, before or outside the
                // transaction.
                MessageBox.Show(ex.ToString(), "Ошибка обработки файлов", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        // --- UI helpers ---
        private void BrowseElementsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Restricts the picker to existing files. The default filter offers .csv and .xlsx
            // together.
            var dlg = new OpenFileDialog
            {
                Title = "Выберите Elements.csv",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, and the path box changes only when the user
            // confirms.
            if (dlg.ShowDialog() == true) ElementsPathBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Same pattern as the Elements picker, filling the coordinates path box.
        /// </summary>
        private void BrowseCoordsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите Coords.csv",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
                CoordsPathBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Fills the box read by both the build and the results-writing handlers.
        /// </summary>
        private void BrowseRcbBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите «Результаты ЖБ.csv»",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
                RcbPathBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Closes the window without touching the document.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // --- Parameter creation ---
        /// <summary>
        /// Гарантирует создание ОБЩИХ ПАРАМЕТРОВ в файле (ExternalDefinition),
        /// и привязывает их к категории OST_GenericModel как ПАРАМЕТРЫ ПРОЕКТА (InstanceBinding).
        /// </summary>
        /// <param name="doc">Активный документ</param>
        /// <param name="names">Имена параметров, которые нужно создать-привязать</param>
        private void AddOrUpdateProjectParameters(Autodesk.Revit.DB.Document doc, IEnumerable<string> names)
        {
            // Application-level services are needed for category sets, bindings and the shared
            // parameter file setting.
            var uiapp = _uiapp;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            // 1) Категория Generic Models
            var genericCat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);

            // 2) Набор категорий и привязка ИМЕННО как ИНСТАНСНЫЙ параметр (Project param)
            var catSet = app.Create.NewCategorySet();
            // The set holds only Generic Models, so every binding made here covers that one
            // category.
            catSet.Insert(genericCat);
            // A single instance binding object is reused for every name that is inserted or
            // rebound below.
            var instBinding = app.Create.NewInstanceBinding(catSet);

            // 3) Map: какой набор определений и как привязан в проекте
            var map = doc.ParameterBindings;

            // 4) Файл ОБЩИХ ПАРАМЕТРОВ: надёжный путь в папке плагина
            var spPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "RevitDirectShape_SharedParams.txt");

            // Creates an empty file when none exists, so there is a file to open. Definitions
            // added later persist in it across runs.
            if (!File.Exists(spPath))
                File.WriteAllText(spPath, string.Empty); // создаём пустой, если его нет

            // Временная подмена пути к SP и её откат в finally
            var oldSp = app.SharedParametersFilename;
            // The shared-parameter path is an application-wide setting, so it is swapped only for
            // this call and restored in the finally block, which also covers a file that cannot
            // be opened and a group that cannot be created.
            app.SharedParametersFilename = spPath;
            // Opened after the path swap, so it reads the plugin's file rather than the user's
            // configured one.
            DefinitionFile spFile = app.OpenSharedParameterFile();

            // ---- локальные помощники: ПОИСК без создания ----
            Definition FindDefinitionInProjectByName(string name)
            {
                // Linear scan of every project binding, returning the first definition whose Name
                // matches exactly. Null means the name is not bound in the project.
                var it = map.ForwardIterator();
                while (it.MoveNext())
                {
                    Definition def = it.Key as Definition;
                    if (def != null && def.Name == name)
                        return def;
                }
                return null;
            }

            // Returns the first definition of that name in any group of the file, relying on the
            // group indexer giving null for a missing name.
            Definition FindDefinitionInSpFileByName(string name)
            {
                foreach (DefinitionGroup g in spFile.Groups)
                {
                    Definition def = g.Definitions[name];
                    if (def != null) return def;
                }
                return null;
            }

            try
            {
                // Throwing here still runs the finally below, and the caller's catch then reports
                // the error with nothing committed.
                if (spFile is null)
                    throw new InvalidOperationException("Не удалось открыть файл общих параметров.");

                // Группа/категория параметра в Свойствах
                DefinitionGroup defGroup = spFile.Groups["RDSD_Params"]
                                           ?? spFile.Groups.Create("RDSD_Params");

                // Parameters are placed in the group "RDSD_Params", created in the file on first
                // use and reused after.
                foreach (var name in names)
                {
                    // Есть ли уже в проекте?
                    var defInProject = FindDefinitionInProjectByName(name);

                    // Тип данных
                    ForgeTypeId spec;
                    // Names not in the map default to Number.
                    if (!_paramSpecMap.TryGetValue(name, out spec))
                        spec = SpecTypeId.Number; // дефолт

                    // A name not yet bound is taken from the shared file or created in it, then
                    // bound. Insert returns false if the definition is already in the map, and
                    // ReInsert then replaces the binding.
                    if (defInProject is null)
                    {
                        // Есть ли в файле общих параметров?
                        Definition defInSp = FindDefinitionInSpFileByName(name);
                        if (defInSp is null)
                        {
                            var opt = new ExternalDefinitionCreationOptions(name, spec)
                            {
                                Visible = true
                            };
                            // Creating the definition also writes it to the shared file, so later
                            // runs find it there instead of creating it again.
                            defInSp = defGroup.Definitions.Create(opt);
                        }

                        // Привязываем к категории как параметр проекта (инсанс)
                        // Вставится, только если имя ещё не занято в проекте
                        if (!map.Insert(defInSp, instBinding, ProjectParameterGroup))
                        {
                            // На случай частичного состояния — принудительно перевесим
                            map.ReInsert(defInSp, instBinding, ProjectParameterGroup);
                        }
                    }
                    else
                    {
                        // Уже в проекте: убедимся, что привязка вкл. Generic Models и как инстанс
                        bool needBackfill = true;
                        // An existing instance binding that already includes Generic Models is
                        // kept as is. Anything else is replaced by instBinding, whose category set
                        // holds only Generic Models.
                        if (map[defInProject] is Autodesk.Revit.DB.ElementBinding eb)
                        {
                            var cs = eb.Categories;
                            if (cs != null && cs.Contains(genericCat) && eb is Autodesk.Revit.DB.InstanceBinding)
                                needBackfill = false;
                        }
                        if (needBackfill)
                            map.ReInsert(defInProject, instBinding, ProjectParameterGroup);
                    }
                }
            }
            finally
            {
                // Возвращаем исходный путь к общим параметрам
                app.SharedParametersFilename = oldSp;
            }
        }

        /// <summary>
        /// Удаляет ДУБЛИРУЮЩИЕСЯ привязки параметров проекта с указанными именами:
        /// если найдено > 1 привязки с одинаковым именем, оставляем первую, остальные снимаем.
        /// Возвращает число снятых привязок.
        /// </summary>
        private int CleanupDuplicateProjectParameters(Autodesk.Revit.DB.Document doc, IEnumerable<string> names)
        {
            // Walks all bindings once per requested name. The first definition met in iteration
            // order is the one kept.
            BindingMap map = doc.ParameterBindings;
            int removed = 0;

            foreach (var name in names)
            {
                // Collected before removing, so the map is not changed while its iterator is in
                // use.
                var found = new List<Autodesk.Revit.DB.Definition>();
                var it = map.ForwardIterator();
                while (it.MoveNext())
                {
                    Autodesk.Revit.DB.Definition def = it.Key as Autodesk.Revit.DB.Definition; // ⬅️ явный тип
                    if (def != null && def.Name == name)
                        found.Add(def);
                }

                // Если неск. одинаковых имён (2022 допускает «две одинаковые проектные»),
                // оставим первую, а остальные снимем.
                for (int i = 1; i < found.Count; i++)
                {
                    // Removes every match after the first. For example, three bindings named X
                    // give found.Count 3, indices 1 and 2 are removed, and the result is 2.
                    if (map.Remove(found[i]))
                        removed++;
                }
            }
            // Sum of bindings actually removed across all names; 0 when no name was duplicated.
            return removed;
        }




        private void RemoveProjectParameters(Autodesk.Revit.DB.Document doc, string[] names)
        {
            // Iterates the same binding map that the parameter-creation method populates.
            var map = doc.ParameterBindings;

            var it = map.ForwardIterator();
            // Matches are gathered first and removed afterwards, so the iterator never sees the
            // map change under it.
            var toRemove = new List<Autodesk.Revit.DB.Definition>();

            while (it.MoveNext())
            {
                var def = it.Key;
                // Exact ordinal name match. Every binding with a listed name is collected,
                // duplicates included.
                if (Array.Exists(names, n => string.Equals(n, def.Name, StringComparison.Ordinal)))
                    toRemove.Add(def);
            }

            // Remove's return value is not checked, so a definition that cannot be removed is
            // passed over silently.
            foreach (var def in toRemove)
                map.Remove(def);
        }



    }
}
