/*
 * A WPF user control keeps an ordered scale of rows, each with (S, D) terms and a color, plus an
 * overflow row meant for values above the whole scale. It passes Revit work to ExternalEvent
 * handlers, because Revit runs those inside its API context. Each button first reads the mode and
 * parameter combos and builds the name "Lira.{parameter}.{Полная|Прочность}". It then either sorts
 * a snapshot of the scale or derives a half-open interval (lo, hi] from the AreaSum values of
 * neighbouring rows. It writes these values to the handler's properties and raises the event. The
 * scale can be saved and loaded as JSON through DataContractJsonSerializer. HideByRowHandler hides
 * Generic Model instances in the active view whose parameter value falls in its interval.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.RevitCommon;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace LiraResultsViewer
{
    /// <summary>
    /// UI для просмотра результатов.
    /// Управляет шкалой (S, D) -> цвет и раскрашивает, скрывает или показывает элементы
    /// активного вида Revit по значению параметра Lira.{параметр}.{режим}.
    /// </summary>
    public partial class ResultsViewControl : UserControl
    {
        /// <summary>
        /// The handlers live as fields so that button code can set their properties before raising.
        /// Execute reads those properties when Revit runs it, not at the moment Raise is called.
        /// </summary>
        private readonly ApplyColorsHandler _applyHandler = new ApplyColorsHandler();
        private readonly ClearOverridesHandler _clearHandler = new ClearOverridesHandler();
        private readonly HideByRowHandler _hideHandler = new HideByRowHandler();
        private readonly ShowByRowHandler _showHandler = new ShowByRowHandler();
        /// <summary>
        /// Each ExternalEvent is created once in the constructor around its own handler, so raising
        /// one never runs the others.
        /// </summary>
        private readonly ExternalEvent _applyEvent;
        private readonly ExternalEvent _clearEvent;
        private readonly ExternalEvent _hideEvent;
        private readonly ExternalEvent _showEvent;

        // Фиксированные значения комбо-боксов (S — шаг 50)
        private static readonly int[] S_VALUES = { 150, 200, 250, 300, 350, 400, 450 };
        /// <summary>
        /// Only these values can be picked for a new term. The constructor's initial selections 200
        /// and 10 must be members of these arrays, or the selection stays empty.
        /// </summary>
        private static readonly int[] D_VALUES = { 6, 8, 10, 12, 14, 16, 18, 20, 25, 28, 32, 36, 40 };

        /// <summary>
        /// DeleteBtn_Click uses ScaleList.SelectedIndex directly as an index into this collection,
        /// so the list must show Scale in the same order, unsorted and unfiltered.
        /// </summary>
        public ObservableCollection<ScaleRow> Scale { get; } = new ObservableCollection<ScaleRow>();

        // Режимы: "Полная" и "По прочности".
        private static readonly string[] MODES = { "Полная", "По прочности" };
        // Имена параметров Lira.* (к ним добавляется суффикс "Полная"/"Прочность").
        private static readonly string[] PARAMS = { "AS1", "AS2", "AS3", "AS4", "ASW1", "ASW2" };

        // Путь к JSON-файлу сохранения шкалы
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data", "LIRA_PathReinf");
        /// <summary>
        /// This is the fixed target of SaveScaleBtn_Click, whose folder is created there before
        /// writing.
        /// </summary>
        private static readonly string ScaleFile = Path.Combine(DataDir, "ScaleForResult.json");

        public string PaneTitle { get; } = PluginVersionInfo.FormatWindowTitle(
            "Просмотр результатов", typeof(ResultsViewControl).Assembly);

        /// <summary>
        /// The command receives the ScaleRow as its parameter, and PickColor ignores a null row.
        /// </summary>
        public System.Windows.Input.ICommand PickColorCommand { get; }

        public ResultsViewControl()
        {
            // Must run first, because it creates the named controls (SCombo, ModeCombo, ScaleList,
            // and so on) that the rest of the constructor touches.
            InitializeComponent();

            // One event per handler lets hide, show, apply and clear be raised independently.
            _hideEvent = ExternalEvent.Create(_hideHandler);
            _showEvent = ExternalEvent.Create(_showHandler);
            _applyEvent = ExternalEvent.Create(_applyHandler);
            _clearEvent = ExternalEvent.Create(_clearHandler);

            // DataContext — делаем UserControl источником контекста; строки наследуют его.
            DataContext = this;

            // Комбо-боксы добавления: сначала ItemsSource, потом SelectedItem.
            SCombo.ItemsSource = S_VALUES;
            // SelectedItem is set after ItemsSource so that the boxed 200 and 10 match array
            // elements by value. A value missing from the list would leave the selection null, and
            // AddBtn_Click would then do nothing.
            DCombo.ItemsSource = D_VALUES;
            SCombo.SelectedItem = 200;
            DCombo.SelectedItem = 10;

            // Комбо-боксы режима и параметра — оставляем как есть (выпадающие списки).
            ModeCombo.ItemsSource = MODES;
            // ApplyBtn_Click, HideSelectedBtn_Click and ShowSelectedBtn_Click compare this string
            // to "Полная", and any other mode maps to the "Прочность" suffix.
            ModeCombo.SelectedItem = "Полная";
            ParamCombo.ItemsSource = PARAMS;
            ParamCombo.SelectedItem = "AS1";

            // This is assigned after DataContext is set, so the property is populated by the time
            // the constructor returns.
            PickColorCommand = new RelayCommand<ScaleRow>(PickColor);

            // Дефолтная стартовая шкала: один ряд с (S=200, D=10), цвет — голубой.
            var first = new ScaleRow();
            // The starting row holds one term, (200, 10), colored LightSkyBlue.
            first.Terms.Add(new ScaleTerm { S = 200, D = 10 });
            first.Color = System.Windows.Media.Colors.LightSkyBlue;
            // Every place that builds a row calls RefreshComputed once its terms, color or
            // overflow flag are set.
            first.RefreshComputed();
            Scale.Add(first);

            // Сразу добавляем запись «Больше всех».
            EnsureOverflowRow();
        }

        /// <summary>
        /// «Добавить пользовательскую запись».
        /// Если шкала пуста или обычных строк нет, создаётся первый ряд только с выбранным (S, D), цвет — голубой.
        /// Иначе новый ряд = первое условие первой обычной строки + выбранное (S, D).
        /// Новый ряд выбирается в списке.
        /// </summary>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both combos must hold an int; otherwise the click has no effect.
            if (!(SCombo.SelectedItem is int s) || !(DCombo.SelectedItem is int d))
                return;
            // On an empty scale the row is only added, and no overflow row is created here. One
            // appears at the next call to EnsureOverflowRow.
            if (Scale.Count == 0)
            {
                var row = new ScaleRow();
                row.Terms.Add(new ScaleTerm { S = s, D = d });
                row.Color = System.Windows.Media.Colors.LightSkyBlue;
                row.RefreshComputed();
                Scale.Add(row);
                return;
            }

            // Первая не-overflow запись
            var first = Scale.FirstOrDefault(r => !r.IsOverflow);
            // This case covers a scale holding only the overflow row, or a first regular row
            // without terms. The new row goes to index 0 so it stays in front of the overflow row.
            if (first == null || first.Terms.Count == 0)
            {
                var row = new ScaleRow();
                row.Terms.Add(new ScaleTerm { S = s, D = d });
                row.Color = System.Windows.Media.Colors.LightSkyBlue;
                row.RefreshComputed();
                Scale.Insert(0, row);
                EnsureOverflowRow();
                return;
            }

            // Новый ряд: первое условие первой строки + выбранное (S, D).
            var prev = first.Terms[0];
            var newRow = new ScaleRow();
            newRow.Terms.Add(new ScaleTerm { S = prev.S, D = prev.D });
            newRow.Terms.Add(new ScaleTerm { S = s, D = d });
            newRow.RefreshComputed();
            // No color is assigned here, so the new row keeps ScaleRow's default until the user
            // picks one.
            Scale.Add(newRow);

            // Выбираем добавленный ряд.
            ScaleList.SelectedItem = newRow;
            EnsureOverflowRow();
        }

        private void PickColor(ScaleRow? row)
        {
            if (row == null) return;
            // The WPF color is copied byte by byte, alpha included, into a System.Drawing color
            // for the WinForms dialog. The using declaration disposes the dialog when the method
            // ends.
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true,
                Color = DrawingColor.FromArgb(row.Color.A, row.Color.R, row.Color.G, row.Color.B)
            };
            // If the dialog is cancelled, the row's color is left unchanged.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                row.Color = MediaColor.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            }
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // UIDoc is null until RevitContext.UIApp is assigned, and also when Revit has no
            // active document.
            if (RevitContext.UIDoc == null)
            {
                System.Windows.MessageBox.Show("Не удалось получить активный документ.", "Просмотр результатов");
                return;
            }
            if (!(ModeCombo.SelectedItem is string modeRaw) ||
                !(ParamCombo.SelectedItem is string paramName))
                return;

            // Overflow rows and rows without terms are left out. The remaining rows become
            // snapshots of Color and AreaSum, sorted ascending by AreaSum, so the handler gets its
            // own list rather than the live collection.
            var sortedRows = Scale.Where(r => !r.IsOverflow && r.Terms.Count > 0)
                .Select(r => new ScaleRowSnapshot { Color = r.Color, AreaSum = r.AreaSum })
                .OrderBy(s => s.AreaSum)
                .ToList();

            // Цвет записи overflow (если есть, иначе чёрный).
            var overflowColor = Scale.LastOrDefault(r => r.IsOverflow)?.Color ?? System.Windows.Media.Colors.Black;
            _applyHandler.OverflowDbColor = new Autodesk.Revit.DB.Color(overflowColor.R, overflowColor.G, overflowColor.B);

            if (sortedRows.Count == 0)
            {
                System.Windows.MessageBox.Show("Шкала пуста. Добавьте хотя бы одну строку.", "Просмотр результатов");
                return;
            }

            // Имя параметра: Lira.{параметр}.{Полная|Прочность}.
            _applyHandler.ParamName = "Lira." + paramName + "." + (modeRaw == "Полная" ? "Полная" : "Прочность");
            _applyHandler.Scale = sortedRows;
            _applyHandler.Tolerance = 0.01;

            // The handler runs later, inside Revit's API context, using the property values set
            // just above.
            _applyEvent.Raise();
        }

        /// <summary>
        /// «Удалить строку». Строка overflow пересоздаётся автоматически
        /// через <see cref="EnsureOverflowRow"/>, если остались обычные строки.
        /// </summary>
        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Scale.Count == 0) return;
            // SelectedIndex is -1 when nothing is selected. Otherwise it is used as a position in
            // Scale itself.
            var idx = ScaleList.SelectedIndex;
            if (idx < 0)
            {
                System.Windows.MessageBox.Show("Выберите строку для удаления.", "Просмотр результатов");
                return;
            }
            Scale.RemoveAt(idx);
            // If the removed row was the overflow row, a new one is appended at the end, but only
            // while regular rows with terms remain. Deleting the last regular row leaves the
            // overflow row on its own.
            EnsureOverflowRow();
            if (Scale.Count == 0)
            {
                ScaleList.SelectedIndex = -1;
                return;
            }
            // Example: with [A, B, Overflow], deleting Overflow at index 2 re-adds it as [A, B,
            // Overflow], and index 2 is selected again. Deleting B at index 1 selects Overflow at
            // index 1.
            ScaleList.SelectedIndex = Math.Min(idx, Scale.Count - 1);
        }

        /// <summary>«Удалить параметры» — запускает снятие override.</summary>
        private void ClearBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other Revit buttons, this one returns silently when there is no document.
            if (RevitContext.UIDoc == null) return;
            _clearEvent.Raise();
        }

        /// <summary>
        /// Скрывает все элементы текущего вида, у которых в параметре
        /// <c>Lira.{param}.{Mode}</c> значение лежит в полуинтервале (s_prev, s].
        /// Для overflow-строки: все, где значение > max(scale areas).
        /// </summary>
        private void HideSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            if (RevitContext.UIDoc == null)
            {
                System.Windows.MessageBox.Show("Нет активного документа.", "Просмотр результатов");
                return;
            }
            if (!(ModeCombo.SelectedItem is string modeRaw) ||
                !(ParamCombo.SelectedItem is string paramName))
            {
                System.Windows.MessageBox.Show(
                    "Выберите «Режим» и «Параметр».", "Просмотр результатов");
                return;
            }
            // The selected row may be a regular row or the overflow row, and the two get different
            // intervals below.
            var row = ScaleList.SelectedItem as ScaleRow;
            if (row == null)
            {
                System.Windows.MessageBox.Show(
                    "Выберите строку шкалы для скрытия.",
                    "Просмотр результатов");
                return;
            }

            // This is the regular part of the scale in ascending AreaSum order. A selected row
            // without terms is not in this list, so IndexOf returns -1 for it.
            var terms = Scale.Where(r => !r.IsOverflow && r.Terms.Count > 0)
                .OrderBy(r => r.AreaSum)
                .ToList();

            double lo, hi;
            if (row.IsOverflow)
            {
                if (terms.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "Нет ни одной обычной строки шкалы для определения порога.",
                        "Просмотр результатов");
                    return;
                }
                // Example: sorted AreaSums 2.0, 3.5, 5.0. The overflow row gets (5.0, +∞), the 3.5
                // row gets (2.0, 3.5], and the 2.0 row gets (−∞, 2.0].
                lo = terms[^1].AreaSum;
                hi = double.PositiveInfinity;
            }
            else
            {
                var idx = terms.IndexOf(row);
                if (idx < 0)
                {
                    System.Windows.MessageBox.Show("Строка не найдена в шкале.", "Просмотр результатов");
                    return;
                }
                // If two rows share the same AreaSum, the later one gets the empty interval (x, x]
                // and matches nothing.
                lo = idx == 0 ? double.NegativeInfinity : terms[idx - 1].AreaSum;
                hi = terms[idx].AreaSum;
            }

            // The parameter name follows the same rule as in ApplyBtn_Click, so hiding targets the
            // parameter that was colored.
            _hideHandler.ParamName = "Lira." + paramName + "." +
                (modeRaw == "Полная" ? "Полная" : "Прочность");
            _hideHandler.LowerBound = lo;
            _hideHandler.UpperBound = hi;
            // Bounds are stored on the handler and read in HideByRowHandler.Execute, which keeps
            // lo exclusive and hi inclusive.
            _hideEvent.Raise();
        }

        /// <summary>
        /// Показывает элементы текущего вида, у которых значение параметра
        /// лежит в диапазоне выбранной строки шкалы
        /// (обратная операция к <see cref="HideSelectedBtn_Click"/>).
        /// </summary>
        private void ShowSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            if (RevitContext.UIDoc == null)
            {
                System.Windows.MessageBox.Show("Нет активного документа.", "Просмотр результатов");
                return;
            }
            if (!(ModeCombo.SelectedItem is string modeRaw) ||
                !(ParamCombo.SelectedItem is string paramName))
            {
                System.Windows.MessageBox.Show(
                    "Выберите «Режим» и «Параметр».", "Просмотр результатов");
                return;
            }

            // Вычисляем тот же диапазон (s_prev, s], что и в HideSelectedBtn_Click.
            var row = ScaleList.SelectedItem as ScaleRow;
            if (row == null)
            {
                System.Windows.MessageBox.Show(
                    "Выберите строку шкалы для показа.",
                    "Просмотр результатов");
                return;
            }

            // This repeats the sorting and interval rules of HideSelectedBtn_Click, so show and
            // hide act on the same elements for the same row and parameter.
            var terms = Scale.Where(r => !r.IsOverflow && r.Terms.Count > 0)
                .OrderBy(r => r.AreaSum)
                .ToList();

            double lo, hi;
            if (row.IsOverflow)
            {
                if (terms.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "Нет ни одной обычной строки шкалы для определения порога.",
                        "Просмотр результатов");
                    return;
                }
                lo = terms[^1].AreaSum;
                hi = double.PositiveInfinity;
            }
            else
            {
                var idx = terms.IndexOf(row);
                if (idx < 0)
                {
                    System.Windows.MessageBox.Show("Строка не найдена в шкале.", "Просмотр результатов");
                    return;
                }
                lo = idx == 0 ? double.NegativeInfinity : terms[idx - 1].AreaSum;
                hi = terms[idx].AreaSum;
            }

            _showHandler.ParamName = "Lira." + paramName + "." +
                (modeRaw == "Полная" ? "Полная" : "Прочность");
            _showHandler.LowerBound = lo;
            _showHandler.UpperBound = hi;
            // The values are read when ShowByRowHandler runs, not at this call.
            _showEvent.Raise();
        }

        /// <summary>
        /// «Сохранить в файл...» — полное имя задаётся в SaveFileDialog.
        /// Формат — DataContractJsonSerializer.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Scale.Count == 0)
            {
                System.Windows.MessageBox.Show("Шкала пуста — сохранять нечего.", "Просмотр результатов");
                return;
            }
            using var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Сохранить шкалу",
                Filter = "Lira шкала (*.json)|*.json|Все файлы (*.*)|*.*",
                DefaultExt = "json",
                AddExtension = true,
                FileName = "scale.json"
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            try
            {
                // Overflow rows are written with no terms and Area −1. LoadBtn_Click does not read
                // Area, and it rebuilds derived values with RefreshComputed.
                var dto = new ScaleDto
                {
                    Rows = Scale.Select(r => new ScaleRowDto
                    {
                        Terms = r.IsOverflow
                            ? new List<ScaleTermDto>()
                            : r.Terms.Select(t => new ScaleTermDto { S = t.S, D = t.D }).ToList(),
                        A = r.Color.A, R = r.Color.R, G = r.Color.G, B = r.Color.B,
                        Area = r.IsOverflow ? -1 : r.AreaSum,
                        IsOverflow = r.IsOverflow
                    }).ToList()
                };
                var ser = new DataContractJsonSerializer(typeof(ScaleDto));
                // FileMode.Create overwrites an existing file. Any I/O or serialization error is
                // caught below and shown as a message.
                using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                ser.WriteObject(fs, dto);
                System.Windows.MessageBox.Show("Шкала сохранена.", "Просмотр результатов");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка при сохранении шкалы:\n" + ex.Message,
                    "Просмотр результатов");
            }
        }

        /// <summary>
        /// «Загрузить из файла...» — полное имя задаётся в OpenFileDialog.
        /// </summary>
        private void LoadBtn_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Загрузить шкалу",
                Filter = "Lira шкала (*.json)|*.json|Все файлы (*.*)|*.*",
                Multiselect = false
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            try
            {
                var ser = new DataContractJsonSerializer(typeof(ScaleDto));
                ScaleDto? dto;
                using (var fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    dto = (ScaleDto?)ser.ReadObject(fs);
                if (dto?.Rows == null || dto.Rows.Count == 0)
                {
                    System.Windows.MessageBox.Show("Файл не содержит строк шкалы.", "Просмотр результатов");
                    return;
                }
                Scale.Clear();
                bool sawOverflow = false;
                foreach (var rd in dto.Rows)
                {
                    var row = new ScaleRow();
                    // Rows load in file order. An overflow row keeps its stored color and ignores
                    // any stored terms, and every overflow row in the file is loaded.
                    if (rd.IsOverflow)
                    {
                        row.IsOverflow = true;
                        sawOverflow = true;
                    }
                    else if (rd.Terms != null)
                    {
                        foreach (var t in rd.Terms)
                            row.Terms.Add(new ScaleTerm { S = t.S, D = t.D });
                    }
                    // The stored A, R, G and B bytes are restored, alpha included.
                    row.Color = MediaColor.FromArgb(rd.A, rd.R, rd.G, rd.B);
                    row.RefreshComputed();
                    Scale.Add(row);
                }
                // An overflow row is added only when the file had none and at least one regular
                // row with terms was loaded.
                if (!sawOverflow) EnsureOverflowRow();
                // After loading, the last row is selected.
                if (Scale.Count > 0)
                    ScaleList.SelectedIndex = Scale.Count - 1;
                System.Windows.MessageBox.Show("Шкала загружена.", "Просмотр результатов");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка при загрузке шкалы:\n" + ex.Message,
                    "Просмотр результатов");
            }
        }

        /// <summary>
        /// «Сохранить» — фиксированный путь %AppData%\QuaviBex_Data\LIRA_PathReinf\ScaleForResult.json.
        /// </summary>
        private void SaveScaleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Scale.Count == 0)
            {
                System.Windows.MessageBox.Show("Шкала пуста — сохранять нечего.", "Просмотр результатов");
                return;
            }
            try
            {
                var dto = new ScaleDto
                {
                    Rows = Scale.Select(r => new ScaleRowDto
                    {
                        Terms = r.IsOverflow ? new List<ScaleTermDto>() :
                            r.Terms.Select(t => new ScaleTermDto { S = t.S, D = t.D }).ToList(),
                        A = r.Color.A, R = r.Color.R, G = r.Color.G, B = r.Color.B,
                        Area = r.IsOverflow ? -1 : r.AreaSum,
                        IsOverflow = r.IsOverflow
                    }).ToList()
                };
                // CreateDirectory does nothing if the folder already exists, and it is needed
                // before FileMode.Create can open the fixed path.
                Directory.CreateDirectory(DataDir);
                var ser = new DataContractJsonSerializer(typeof(ScaleDto));
                using var fs = new FileStream(ScaleFile, FileMode.Create, FileAccess.Write, FileShare.None);
                ser.WriteObject(fs, dto);
                System.Windows.MessageBox.Show("Шкала сохранена:\n" + ScaleFile, "Просмотр результатов");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка при сохранении шкалы:\n" + ex.Message,
                    "Просмотр результатов");
            }
        }

        /// <summary>
        /// Добавляет строку overflow «Больше всех» в конец Scale, если её нет
        /// и есть хотя бы одна обычная строка. Вызывается после изменений шкалы.
        /// </summary>
        private void EnsureOverflowRow()
        {
            // At most one overflow row is added, and only when none exists.
            if (Scale.Any(r => r.IsOverflow)) return;
            // A scale with no regular row that has terms gets no overflow row, because there would
            // be no threshold for it.
            if (Scale.Where(r => !r.IsOverflow && r.Terms.Count > 0).ToList().Count == 0) return;
            var row = new ScaleRow
            {
                IsOverflow = true,
                Color = System.Windows.Media.Colors.Black
            };
            row.RefreshComputed();
            Scale.Add(row);
        }

        /// <summary>
        /// Only UIApp is stored. The other properties are recomputed on each access, so they follow
        /// whichever document and view are active at that moment.
        /// </summary>
        public static class RevitContext
        {
            public static UIApplication? UIApp { get; set; }
            public static UIDocument? UIDoc => UIApp?.ActiveUIDocument;
            public static Document? Doc => UIDoc?.Document;
            public static View? ActiveView => UIDoc?.ActiveView;
        }
    }

    /// <summary>
    /// ExternalEvent-handler «Скрыть выбранные элементы»: ищет в активном виде
    /// элементы категории BuiltInCategory.OST_GenericModel,
    /// у которых параметр <see cref="ParamName"/> лежит в полуинтервале
    /// (<see cref="LowerBound"/>, <see cref="UpperBound"/>], и делает
    /// их невидимыми через View.HideElements.
    /// </summary>
    public class HideByRowHandler : IExternalEventHandler
    {
        /// <summary>
        /// The UI sets these properties before raising the event. The infinite default bounds
        /// accept every element that has a readable value.
        /// </summary>
        public string ParamName { get; set; }
        public double LowerBound { get; set; } = double.NegativeInfinity;
        public double UpperBound { get; set; } = double.PositiveInfinity;

        /// <summary>
        /// Revit calls this in its API context after the event is raised.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;

                var doc = uiDoc.Document;
                var view = uiDoc.ActiveView;
                // Template views are skipped, and so is an empty ParamName, which could match no
                // parameter.
                if (view == null || view.IsTemplate) return;
                if (string.IsNullOrEmpty(ParamName)) return;

                // Только видимые в текущем виде элементы.
                var elements = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements();

                // Сначала отбираем все кандидаты в скрытие, затем скрываем
                // одной транзакцией.
                var toHide = new List<ElementId>();
                foreach (var el in elements)
                {
                    var val = GetDoubleParameter(el, ParamName);
                    if (val == null) continue;
                    // Example: with bounds (2.0, 3.5], a value of 3.5 is hidden but 2.0 is not, so
                    // adjacent scale rows never claim the same element.
                    if (val > LowerBound && val <= UpperBound)
                        toHide.Add(el.Id);
                }
                // When nothing matches, the user is told and no transaction is opened.
                if (toHide.Count == 0)
                {
                    TaskDialog.Show("Просмотр результатов",
                        "Подходящих элементов не найдено.");
                    return;
                }

                // Hiding changes the view, so it needs a transaction. All matches are hidden in
                // one transaction, which makes the change a single undo step.
                using (var tx = new Transaction(doc, "Скрыть по строке шкалы"))
                {
                    tx.Start();
                    view.HideElements(toHide);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure inside the transaction, is reported in a
                // dialog instead of propagating to Revit.
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        /// <summary>
        /// This is the name Revit associates with the external event.
        /// </summary>
        public string GetName() => "Lira Results — Hide by scale row";

        /// <summary>
        /// The method is public and static, so it can be used without a handler instance. For a
        /// Double parameter, AsDouble returns Revit's internal units, and those are the units the
        /// bounds are compared against.
        /// </summary>
        public static double? GetDoubleParameter(Element el, string name)
        {
            var p = el.LookupParameter(name);
            // An element without the parameter or its value, or with an empty or unparsable string,
            // yields null and is skipped rather than treated as zero.
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.Double: return p.AsDouble();
                // Integer values are widened to double, so they compare the same way as real
                // values.
                case StorageType.Integer: return p.AsInteger();
                case StorageType.String:
                    // Парсинг строк: сначала с точкой (инвариантная культура), затем по текущей культуре.
                    var s = p.AsString();
                    if (string.IsNullOrWhiteSpace(s)) return null;
                    // Example: "1.5" parses here as 1.5. "1,5" fails in the invariant culture and
                    // falls through to the current culture, which in a Russian locale gives 1.5.
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dInv)) return dInv;
                    if (double.TryParse(s, out var dCur)) return dCur;
                    return null;
                // Other storage types, such as ElementId, give null and the element is skipped.
                default: return null;
            }
        }
    }
}
