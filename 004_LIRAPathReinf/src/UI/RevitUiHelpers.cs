/*
 * Runs the plugin's Revit-side work when the main window requests it. The window sets Kind, and
 * when Revit calls Execute the handler dispatches to one Do routine. The routines share state kept
 * on MainWindow: _hosts from host picking, _axes from axis picking, and VM with the numeric
 * settings. Analysis, placement and the new-dop run refuse to start until both hosts and axes
 * exist, while painting needs only hosts. Results come back as log lines and VM text, and every
 * completed run ends by resetting Kind and clearing the window's busy state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LIRA_PathReinf.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace LIRA_PathReinf.UI
{
    /// <summary>
    /// Execute has cases for PickHosts, PickAxes, AnalyzePatches, PlaceRebar, NewDop and Paint;
    /// None and Recolor do nothing beyond the reset in finally.
    /// </summary>
    public enum UiRequestKind
    {
        None,
        PickHosts,
        PickAxes,
        AnalyzePatches,
        PlaceRebar,
        Recolor,
        NewDop,
        Paint
    }

    // Независимый класс (без вложенности в MainWindow)
    public class UiExternalHandler : IExternalEventHandler
    {
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Captured once at construction from the active document; every routine uses this document
        /// and its view, not the UIApplication passed to Execute.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// The handler reads and replaces the window's _hosts, _axes and VM values directly, so the
        /// handler and the window share one set of state.
        /// </summary>
        private readonly MainWindow _w;

        // точку входа задаём снаружи
        public UiRequestKind Kind { get; set; } = UiRequestKind.None;

        /// <summary>
        /// A call that arrives while a run is in progress returns before the try block, so it
        /// neither resets Kind nor clears the busy state.
        /// </summary>
        private bool _running;   // <— локальный флаг, не из VM

        public event PropertyChangedEventHandler PropertyChanged;

        public UiExternalHandler(MainWindow window, UIApplication app)
        {
            _w = window;
            _uiapp = app;
            _uidoc = app.ActiveUIDocument;
        }

        /// <summary>
        /// Revit's OperationCanceledException is dropped without a log line. Any other exception is
        /// logged by its message alone, without a stack trace.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (_running) return;
            _running = true;

            try
            {
                switch (Kind)
                {
                    case UiRequestKind.PickHosts:
                        DoPickHosts();
                        break;

                    case UiRequestKind.PickAxes:
                        DoPickAxes();
                        break;

                    case UiRequestKind.AnalyzePatches:
                        DoAnalyzePatches();
                        break;
                    case UiRequestKind.PlaceRebar: DoPlaceRebar(); break;
                    case UiRequestKind.NewDop: DoNewDop(); break;

                    case UiRequestKind.Paint: DoPaint(); break;

                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // пользователь нажал ESC — тихо выходим
            }
            catch (Exception ex)
            {
                _w?.AppendLog("Ошибка: " + ex.Message);
            }
            finally
            {
                Kind = UiRequestKind.None; // после любого результата сбрасываем точку входа
                _running = false;

                // ГАРАНТИЯ разблокировки UI
                _w?.SetBusy(false);
            }
        }

        /// <summary>
        /// Name that Revit reports for this external event handler.
        /// </summary>
        public string GetName() => "LIRA_PathReinf External Handler";

        // ---------- Выбор конструкций ----------
        private void DoPickHosts()
        {
            // Picking runs before Clear, so if picking throws, the previously chosen hosts stay in
            // place.
            var list = SelectionHelpers.PickHostElements(_uidoc);   // перегрузка с UIDocument
            _w._hosts.Clear();
            foreach (var h in list)
            {
                // Elements for which ReadHostConstruct returns null are skipped, so the summary
                // count can be lower than the number picked.
                var hc = GeometryHelpers.ReadHostConstruct(_uidoc.Document, h);
                if (hc != null) _w._hosts.Add(hc);
            }

            _w.VM.HostsSummary = _w._hosts.Count.ToString();
            _w.AppendLog($"Выбрано конструкций: {_w._hosts.Count}\r\n");
        }

        // ---------- Выбор трассировок ----------
        private void DoPickAxes()
        {
            if (_w._hosts.Count == 0) { _w.AppendLog("Сначала выберите конструкции."); return; }

            // Picking works against the current hosts, and the returned pair replaces any earlier
            // axes.
            var axes = SelectionHelpers.PickAxisXandY_OnSelectedHostsEdges(_uidoc, _w._hosts);
            _w._axes = axes;

            _w.VM.AxisXText = MainWindow.FormatVec(axes.X);
            _w.VM.AxisYText = MainWindow.FormatVec(axes.Y);
            // After logging, the axes are also persisted. UpsertAxes loads the saved settings,
            // overwrites only AxisX and AxisY, then saves. Both it and Save swallow file errors,
            // so a failed write is never reported.
            _w.AppendLog("Оси заданы. X=" + _w.VM.AxisXText + ", Y=" + _w.VM.AxisYText);

            // сохраняем путём UPSERT, чтобы не затереть остальные настройки
            SettingsManager.UpsertAxes(MainWindow.VecToStore(axes.X), MainWindow.VecToStore(axes.Y));
        }

        // ---------- Анализ пятен ----------
        private void DoAnalyzePatches()
        {
            // Each missing prerequisite stops the analysis with a log line, before any document
            // access.
            if (_w._hosts.Count == 0) { _w.AppendLog("Не выбраны конструкции."); return; }
            if (_w._axes == null) { _w.AppendLog("Не заданы оси X/Y."); return; }

            var doc = _uidoc.Document;
            // Only direct shapes on the active view are read. AssignDsToHostsFromCsv fills each
            // record's Host from _hosts, and records left without a host are excluded before
            // filtering.
            var ds = GeometryHelpers.CollectDsOnActiveView(doc);
            var list = DsHelpers.ReadDsAsParameters(doc, ds);

            // Порог из "фона"
            double thr = ReinforcementMath.BackgroundThresholdCm2PerM(_w.VM.BackgroundDiameterMm,
                                                                      _w.VM.BackgroundSpacingMm);

            // Разнести ds по конструкциям
            DsHelpers.HostAssignment.AssignDsToHostsFromCsv(list, _w._hosts);

            // thr is derived from the background bar diameter and spacing. It is compared against
            // the shapes together with the four VM layer settings.
            var filtered = DsHelpers.FilterExceeding(list.Where(d => d.Host != null).ToList(),
                                                     thr, _w.VM.LowX, _w.VM.LowY, _w.VM.TopX, _w.VM.TopY);
            // ToleranceMm is passed as it is here, without the 50 mm fallback that placement
            // applies.
            var patches = DsPatchGrouping.BuildPatches(filtered, _w.VM.ToleranceMm);

            // The first log line is the bare patch count.
            _w.AppendLog(patches.Count.ToString());

            var sb = new System.Text.StringBuilder();
            // Grouping is by key object, so two patches whose keys have equal fields but are
            // separate instances get separate lines.
            foreach (var grp in patches.GroupBy(p => p.Key))
                sb.AppendLine($"{grp.Key}: пятен = {grp.Count()}\r\n");

            _w.AppendLog(sb.ToString());
        }

        /// <summary>
        /// Has its own catch, so its errors are logged with a placement prefix and never reach
        /// Execute's handler. Execute's finally still resets Kind and the busy state afterwards.
        /// </summary>
        private void DoPlaceRebar()
        {
            var doc = _uidoc.Document;
            Action<string> log = s => _w.AppendLog(s);

            try
            {
                if (_w._hosts.Count == 0) { _w.AppendLog("Не выбраны конструкции."); return; }
                if (_w._axes == null) { _w.AppendLog("Не заданы оси X/Y."); return; }

                // Проверяем режим и требуем выбор один раз (если нужно)
                string pick, existingPr;
                // A false result ends the routine. The returned pick value later limits which
                // existing reinforcement is collected.
                if (!ExistingPrUtils.TrySelectSingleModeFromVm(_w.VM, log, out pick, out existingPr))
                    return; // отмена выбора — тихо выходим

                // --- ШАГ 1: Анализ фоновых ---
                var ds = GeometryHelpers.CollectDsOnActiveView(doc);
                // Repeats the analysis pipeline (same collection, host assignment and threshold
                // filter as DoAnalyzePatches) but keeps the result grouped by PatchKey without
                // building patches yet.
                var list = DsHelpers.ReadDsAsParameters(doc, ds);
                DsHelpers.HostAssignment.AssignDsToHostsFromCsv(list, _w._hosts);

                var hostFiltered = list.Where(d => d.Host != null).ToList();
                double thr = ReinforcementMath.BackgroundThresholdCm2PerM(_w.VM.BackgroundDiameterMm, _w.VM.BackgroundSpacingMm);
                var exceeding = DsHelpers.FilterExceeding(hostFiltered, thr, _w.VM.LowX, _w.VM.LowY, _w.VM.TopX, _w.VM.TopY);

                // --- ШАГ 2: Анализ существующих ПР ---

                var curView = _uidoc.ActiveView;
                // Existing path reinforcement on the active view is read relative to the chosen
                // axes and the pick result.
                var localPrInfos = ExistingPrUtils.CollectExistingPrInfosOnActiveView(doc, _w._axes, pick);
                // One cache, keyed by element id, is passed to every coverage check of this run.
                var vertCache = new Dictionary<ElementId, List<XYZ>>();

                // --- ШАГ 3: Фильтрация перекрытых элементов ---
                var needing = new Dictionary<PatchKey, List<DsInfo>>();
                foreach (var kv in exceeding)
                {
                    var kept = new List<DsInfo>();
                    foreach (var d in kv.Value)
                    {
                        // Only reinforcement on the same host element as the shape is tested
                        // against it.
                        var prsSame = localPrInfos
                            .Where(pr => pr.HostId == d.Host.Id)
                            .ToList();

                        // A shape is dropped as soon as any one candidate covers it. Example: a
                        // key with 5 shapes, 3 of them covered, keeps 2; a key whose shapes are
                        // all covered is left out of needing entirely.
                        bool covered = prsSame.Any(pr =>
                            ExistingPrUtils.IsCoveredByPR_NoAnch_Asym(doc, d, pr, vertCache));

                        if (!covered) kept.Add(d);
                    }
                    if (kept.Count > 0) needing[kv.Key] = kept;
                }

                // If no shape survives the coverage test, placement stops here with a log line.
                if (needing.Count == 0)
                { _w.AppendLog("Все элементы уже перекрыты существующими допами — новых пятен нет."); return; }

                // --- ШАГ 4: Группировка в пятна и размещение ---
                double tol = (_w.VM?.ToleranceMm > 0) ? _w.VM.ToleranceMm : 50.0;
                // tol falls back to 50 when VM is null or ToleranceMm is zero or negative. For
                // example, ToleranceMm 0 gives 50 and 30 gives 30.
                var patchesToUse = DsPatchGrouping.BuildPatchesByVertices(needing, tol);
                if (patchesToUse == null || patchesToUse.Count == 0)
                { _w.AppendLog("Пятна для допа не найдены."); return; }

                // SetVm hands the placer the current VM before PlaceForPatches runs.
                // PlaceForPatches returns the count that is logged below.
                PathReinPlacer.SetVm(_w.VM);
                int placed = PathReinPlacer.PlaceForPatches(
                    doc, patchesToUse, _w.VM, _w._axes,
                    log);

                _w.AppendLog($"Размещено допов: {placed}\r\n");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* тихо */ }
            catch (Exception ex) { _w.AppendLog("Ошибка размещения допа: " + ex.Message); }
        }

        /// <summary>
        /// Checks axes before hosts. With both present, PlaceWithAncher.Run works on the active
        /// view and returns the number of shapes it handled. There is no local catch, so errors
        /// surface through Execute's generic log line.
        /// </summary>
        private void DoNewDop()
        {
            var doc = _uidoc.Document;

            // 1) Нужны оси
            if (_w._axes == null)
            {
                _w.AppendLog("Сначала задайте оси (X, затем Y)."); return;
            }

            // 2) Нужны выбранные конструкции
            if (_w._hosts == null || _w._hosts.Count == 0)
            {
                _w.AppendLog("Не выбраны конструкции."); return;
            }

            int drew = PlaceWithAncher.Run(
                doc,
                _w.VM,
                _uidoc.ActiveView,
                _w._hosts,
                _w._axes,
                s => _w.AppendLog(s));

            _w.AppendLog($"Новый доп: обработано DS = {drew}\r\n");
        }


        // ---------- 5) Покраска (override цвета) ----------
        private void DoPaint()
        {
            var doc = _uidoc.Document;

            // 1) проверки выбора
            if (_w._hosts == null || _w._hosts.Count == 0)
            {
                _w.AppendLog("Не выбраны конструкции. Нажмите «Выбрать конструкции…»");
                return;
            }

            // Unlike the other routines, the view comes from the document's ActiveView. Only hosts
            // and view are checked, so _axes goes to Recolors.Run as it stands.
            var view = doc.ActiveView;
            if (view == null)
            {
                _w.AppendLog("Нет активного вида.");
                return;
            }

            // 2) Запуск логики покраски через Recolors
            try
            {
                var log = new System.Action<string>(s => _w.AppendLog(s));

                int drew = Recolors.Run(
                    doc,
                    view,
                    _w.VM,
                    _w._hosts,  // выбранные конструкции
                    _w._axes,
                    log
                );

                _w.AppendLog($"Краска: покрытых DS = {drew}\r\n");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // пользователь нажал ESC — тихо выходим
            }
            catch (Exception ex)
            {
                // Errors are logged here with a paint prefix, so Execute's catch never sees them.
                // The finally below resets Kind before Execute's own finally resets it again.
                _w.AppendLog("Ошибка 'Краска': " + ex.Message + "\r\n");
            }
            finally
            {
                // после одной операции СБРАСЫВАЕМ тип обратно в None
                Kind = UiRequestKind.None;
            }
        }
        /// <summary>
        /// An element passes only when the predicate returns true, so a null predicate rejects
        /// every element; every reference is accepted.
        /// </summary>
        private sealed class SimpleFilter : ISelectionFilter
        {
            private readonly Func<Element, bool> _allow;
            public SimpleFilter(Func<Element, bool> allow) => _allow = allow;
            public bool AllowElement(Element e) => _allow?.Invoke(e) == true;
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
