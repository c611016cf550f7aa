// Только подсветка DS по деф. области (построчная, как прежде).
// Свои OverrideGraphicSettings (GetOrCreateOgs) и свои вычисления шкалы/покрытия.
//
// Как запускать из вашей команды:
//   var count = Recolors.Run(doc, uidoc.ActiveView, vmState, hosts, axes, log);
//
// Формат шкалы (ScaleForResult.json): { "Rows": [ { "Area":..., "A":..., "R":..., "G":..., "B":..., "IsOverflow":... }, ... ] }

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.RevitCommon;
using LIRA_PathReinf.Models;
using LIRA_PathReinf.UI;
using Newtonsoft.Json;

namespace LIRA_PathReinf
{
    /// <summary>
    /// Colours each DirectShape result cell on a view by how much required reinforcement area the
    /// existing path reinforcement leaves uncovered once anchorage is counted. Run reads one layer
    /// and direction mode from the UI state, reads the cells and ties them to hosts, and drops
    /// cells whose required area does not exceed the background mesh. It then gathers the path
    /// reinforcements in the view, each with a trajectory frame, bar side and area per metre. For
    /// each cell, the bar sets on the same host are tested geometrically and then narrowed over
    /// repeated passes as anchorage is rescaled, and the remaining area picks a colour from a JSON
    /// scale. Overrides are cached per colour, DirectShape vertices are cached per element for the
    /// whole run, and all overrides are applied in one transaction.
    /// </summary>
    internal static class Recolors
    {
        /// <summary>
        /// Returns the number of cells given an override. It is 0 when the document or view is
        /// null, when the mode is not exactly one checkbox, or when no cell survives host and
        /// background filtering. Every cell that reaches the colouring loop gets an override, so
        /// the count equals the filtered cell count.
        /// </summary>
        public static int Run(
            Document doc,
            View view,
            UiState vm,
            List<HostConstruct> hosts,
            AxisPair axes,
            Action<string> log)
        {
            if (doc == null || view == null) return 0;

            // 0) РЕЖИМ В ОДНА СТРОКА ИЗ ЧЕКБОКСОВ
            if (!TrySelectSingleModeFromVm(vm, log, out var dir, out var lvl))
                return 0;

            // 1) Собираем DS на активном виде
            var dsList = GeometryHelpers.CollectDsOnActiveView(doc);
            var items = DsHelpers.ReadDsAsParameters(doc, dsList);

            // 2) Жёстко к хостам из CSV
            DsHelpers.HostAssignment.AssignDsToHostsFromCsv(items, hosts);
            // After host assignment, a cell is kept only if it has a host and, when a host list is
            // given, that host's id is in the list. With a null or empty list, any hosted cell
            // stays. The loop below reads d.Host.Id directly, so unhosted cells must be gone by
            // then.
            if (hosts != null && hosts.Count > 0)
            {
                var hostIdSet = new HashSet<ElementId>(hosts.Select(h => h.Id));
                items = items.Where(d => d.Host != null && hostIdSet.Contains(d.Host.Id)).ToList();
            }
            else
            {
                items = items.Where(d => d.Host != null).ToList();
            }

            // 3) ШКАЛА
            var coverScale = LoadScaleFromJson_FixedPath();
            // An empty scale is not fatal: the colour pickers then return opaque light grey (200,
            // 200, 200) for every cell.
            if (coverScale.Count == 0)
                log?.Invoke("Шкала не найдена или пуста.");

            // 4) Кэш OverrideGraphicSettings и solid-pattern
            var ogsCache = new Dictionary<(byte A, byte R, byte G, byte B), OverrideGraphicSettings>();
            // This is InvalidElementId when the document has no solid fill pattern; GetOrCreateOgs
            // then sets only transparency and no colour fill.
            ElementId solidFillId = GetSolidFillPatternId(doc);

            // 5) Фон (на 1 м ленты)
            double A_bg = ReinforcementMath.BackgroundThresholdCm2PerM(vm.BackgroundDiameterMm, vm.BackgroundSpacingMm);

            // 5.1) Мягкий фильтр по фону: если As <= A_bg в выбранном сечении — элемент не обрабатываем
            items = items.Where(d => SelectAS(d, dir, lvl) > A_bg + 1e-9).ToList();

            // ===== ДОПЫ вокруг DS → анкеровка → фильтр по покрытию с анкеровкой и границами ленты (ДИНАМИЧЕСКИЙ учёт, ассиммещрия свой под разные x1 и x2 и у1 и у2)
            var prAll = CollectExistingPrInfosOnActiveView(doc, view, axes, dir); // фильтр по выбранному направлению
            // Vertex lists keyed by element id are shared by every coverage test in the loop, so
            // each cell's geometry is read once rather than once per bar set and per anchorage
            // pass.
            var vertCache = new Dictionary<ElementId, List<XYZ>>();
            int coloredCount = 0;

            // View overrides change the document, so they need an open transaction. All cells are
            // recoloured in this one transaction and committed together.
            using (var tx = new Transaction(doc, "Recolor DS"))
            {
                tx.Start();

                // For each cell: take the bar sets on the same host, run the anchorage filter
                // (which also writes the per-cell log lines), then take one of three colouring
                // branches.
                foreach (var d in items)
                {
                    // кандидаты ДОПов на ТОЙ ЖЕ поверхности
                    var prCandidates = prAll.Where(pr => pr.HostId == d.Host.Id).ToList();

                    // динамика анкеровки -> A_addTotal для фильтра
                    var (A_addTotal, _) = FilterPrsByAnchorageIterative(
                        doc, d, prCandidates,
                        vm, A_bg,
                        dir, lvl,          
                        vertCache, log
                    );

                    double AS_sel = SelectAS(d, dir, lvl);

                    // ===== ВЫБОР ЦВЕТА =====
                    // Если ВООБЩЕ нет ни одного ДОПА над элементом — цвет по полному AS.
                    if (!prCandidates.Any(pr => IsCoveredByPR_NoAnch_Asym(doc, d, pr, vertCache)))
                    {
                        // No bar set covers this cell even without anchorage, so the full required
                        // area picks the colour and the background mesh is not deducted. The clamp
                        // keeps a negative area from reaching the scale lookup.
                        double val = Math.Max(0.0, AS_sel);
                        var c = PickScaleColorByValue(coverScale, val);
                        var ogs = GetOrCreateOgs(doc, ogsCache, c.A, c.R, c.G, c.B, solidFillId);
                        view.SetElementOverrides(d.Id, ogs);
                    }
                    else
                    {
                        // Раскрашиваем по недостатку, если он есть
                        double deficit = AS_sel - A_addTotal;
                        // The background mesh counts towards cover, as in the logged deficit: what
                        // is left after it, at or below 1e-6, counts as fully covered and takes the
                        // background colour; otherwise the cell is coloured by AS less the bars.
                        if (deficit - A_bg > 1e-6)
                        {
                            // Example: AS 12.0, bars 5.655 and background 5.655 cm²/m give a
                            // deficit of 6.345, which exceeds the background by 0.69, so the
                            // colour is looked up for 6.345.
                            var c = PickScaleColorByValue(coverScale, deficit);
                            var ogs = GetOrCreateOgs(doc, ogsCache, c.A, c.R, c.G, c.B, solidFillId);
                            view.SetElementOverrides(d.Id, ogs);
                        }
                        // иначе -> фон
                        else
                        {
                            // Covered cells take the scale's lowest bounded row, the same colour
                            // any value up to that row's Area would get.
                            var bg = PickScaleBackground(coverScale);
                            var ogs = GetOrCreateOgs(doc, ogsCache, bg.A, bg.R, bg.G, bg.B, solidFillId);
                            view.SetElementOverrides(d.Id, ogs);
                        }
                    }

                    coloredCount++;
                }

                tx.Commit();
            }

            // A single dash in the log marks a run that coloured nothing.
            if (coloredCount == 0 && log != null)
                log("—");

            return coloredCount;
        }

        // --- ВЫБОР РЕЖИМА ИЗ ЧЕКБОКСОВ ---
        private static bool TrySelectSingleModeFromVm(UiState vm, Action<string> log, out string dir, out string lvl)
        {
            // Defaults are assigned first because out parameters must be set even on the false
            // path. A null UI state reads as four unchecked boxes and fails the exactly-one check.
            dir = "X"; lvl = "Низ";

            bool lowX = vm?.LowX ?? false;
            bool lowY = vm?.LowY ?? false;
            bool topX = vm?.TopX ?? false;
            bool topY = vm?.TopY ?? false;

            // Zero ticked boxes, or two or more, are rejected with a log message, because SelectAS
            // reads a single area field per cell.
            int cnt = (lowX ? 1 : 0) + (lowY ? 1 : 0) + (topX ? 1 : 0) + (topY ? 1 : 0);
            if (cnt != 1)
            {
                log?.Invoke("Выберите ровно один чекбокс: Низ по X, Низ по Y, Верх по X или Верх по Y.");
                return false;
            }

            // With exactly one box ticked, the order of these tests does not matter; the last line
            // is reached only for TopY.
            if (lowX) { dir = "X"; lvl = "Низ"; return true; }
            if (topX) { dir = "X"; lvl = "Верх"; return true; }
            if (lowY) { dir = "Y"; lvl = "Низ"; return true; }
            dir = "Y"; lvl = "Верх"; return true;
        }

        // --- выбор AS по режиму ---
        private static double SelectAS(DsInfo d, string dir, string lvl)
        {
            // The level is matched by substring, and a null level counts as bottom. A null
            // direction counts as X, and any value other than exactly "X" selects the Y fields.
            bool isTop = (lvl ?? "").Contains("Верх");
            bool isX = ((dir ?? "X") == "X");

            if (isX)
            {
                if (!isTop) return d.AS1_Full; // низ по X
                else return d.AS2_Full; // верх по X
            }
            else
            {
                if (!isTop) return d.AS3_Full; // низ по Y
                else return d.AS4_Full; // верх по Y
            }
        }

        // --- РАБОТА С ДОПАМИ: динамика анкеровки и фильтр по покрытию (изначально от опор) ---
        private static (double A_addTotal, List<LocalPrInfo> selectedPRs)
        FilterPrsByAnchorageIterative(
           Document doc,
           DsInfo d,
           List<LocalPrInfo> prCandidates,
           UiState vm, double A_bg,
           string dir, string lvl,
           Dictionary<ElementId, List<XYZ>> vertCache,
           Action<string> log = null)
        {
            // стартуем из кандидатов без учета анкеровки
            var selected0 = prCandidates
                .Where(pr => IsCoveredByPR_NoAnch_Asym(doc, d, pr, vertCache))
                .ToList();

            // Returns the bar area per metre that still counts for this cell after anchorage,
            // together with the bar sets that count. It starts from the sets that cover the cell
            // without anchorage; if there are none, it logs that and returns zero.
            if (selected0.Count == 0)
            {
                // лог: в DS-элементе нет ни одного ДОПа
                var liraStr = GetLiraNumber(d.DS);
                // The log label is the cell's Lira element number, or its Revit element id when
                // that parameter is missing or blank; the same fallback is used for every log line
                // below.
                if (string.IsNullOrWhiteSpace(liraStr))
                    liraStr = d.Id.ValueToLong().ToString(CultureInfo.InvariantCulture);
                log?.Invoke($"{liraStr}: Над элементом нет ни одного допа");
                return (0.0, selected0);
            }

            double AS_sel = SelectAS(d, dir, lvl);
            // The selection can only shrink, so with n candidates it settles within n + 1 passes;
            // this cap only takes effect with eight or more candidates.
            const int MAX_ITERS = 8;

            List<LocalPrInfo> selected = selected0;

            for (int iter = 0; iter < MAX_ITERS; iter++)
            {
                // текущая сумма площади ДОПов
                double A_add = selected.Sum(pr => pr.A_pr);
                // Required area is the background plus the bars still selected, so dropping bars
                // lowers it on the next pass.
                double A_need = A_bg + A_add;
                // nRatio scales anchorage by how much of the provided area is needed. Example: AS
                // 10, background 5 and bars 5.655 give A_need 10.655 and nRatio 0.9385, so a 400
                // mm base becomes 375.4 mm. A near-zero A_need gives a ratio of 0, which leaves
                // only the minimum from EnforceMinAnchMm.
                double nRatio = (A_need > 1e-9) ? (AS_sel / A_need) : 0.0;

                var selectedNext = new List<LocalPrInfo>(selected.Count);

                foreach (var pr in selected)
                {
                    // The base anchorage is chosen per bar diameter from the UI lists, then scaled
                    // and floored in millimetres, then converted to Revit's internal feet for the
                    // geometric test.
                    int anchBase = GetAnchBaseMmFromUI(vm, pr.D_mm);
                    double anchEffFt = UnitUtils.ConvertToInternalUnits(
                                          EnforceMinAnchMm(pr.D_mm, anchBase * nRatio),
                                          UnitTypeId.Millimeters);

                    // A bar set survives only if every cell vertex lies inside its window, trimmed
                    // by the anchorage at both bar ends.
                    if (IsCoveredByPR_WithAnch_Asym(doc, d, pr, anchEffFt, vertCache))
                        selectedNext.Add(pr);
                }

                // Survivors are a subset, so an equal count means nothing was dropped; nRatio
                // would not change and the loop stops. When bars are dropped, A_need falls, nRatio
                // rises and anchorage lengthens, so another pass is needed.
                if (selectedNext.Count == selected.Count)
                {
                    // лог: ни один ДОП не анкеруется (для этого DS)
                    if (selectedNext.Count == 0)
                    {
                        var liraStr = GetLiraNumber(d.DS);
                        if (string.IsNullOrWhiteSpace(liraStr))
                            liraStr = d.Id.ValueToLong().ToString(CultureInfo.InvariantCulture);
                        log?.Invoke($"{liraStr}: Ни один доп не анкеруется.");
                        return (0.0, selectedNext);
                    }

                    // Only bars that keep their anchorage at the settled ratio contribute; Run
                    // subtracts this sum from AS.
                    double A_addFinal = selectedNext.Sum(pr => pr.A_pr);

                    // ДЕФИЦИТ ИМЕННО ЭТОГО DS (без круглых). Выводим с 3 знаками.
                    double deficit = AS_sel - (A_bg + A_addFinal);  // см²/м
                    // The logged deficit includes the background. Only values above 1e-6 cm²/m are
                    // reported, with three decimals in invariant culture.
                    if (deficit > 1e-6) // порог, чтобы не шуметь от пыли
                    {
                        // ID из Lira.№ Элемента, иначе d.Id
                        var liraStr = GetLiraNumber(d.DS);
                        if (string.IsNullOrWhiteSpace(liraStr))
                            liraStr = d.Id.ValueToLong().ToString(CultureInfo.InvariantCulture);

                        log?.Invoke($"{liraStr}: Дефицит в элементе равен {deficit.ToString("F3", CultureInfo.InvariantCulture)} см²/м");
                    }

                    return (A_addFinal, selectedNext);
                }

                selected = selectedNext;
            }

            // безопасный выход
            {
                // Reached only when all eight passes dropped bars; the current set is returned
                // without a deficit log line.
                double A_addFinal2 = selected.Sum(pr => pr.A_pr);
                return (A_addFinal2, selected);
            }
        }

        // --- Сбор инфо о ДОПах (оставил как было, т.к. в прошлом варианте показал себя отлично) ---
        private static List<LocalPrInfo> CollectExistingPrInfosOnActiveView(Document doc, View view, AxisPair axes, string dirSel)
        {
            // Collects path reinforcements and precomputes a local frame for each: Origin at the
            // trajectory midpoint, T along it, N the host-surface normal, and W = T × N across the
            // trajectory, the direction the bars run.
            var list = new List<LocalPrInfo>();
            // Passing the view id restricts the collector to elements visible in that view.
            var inView = new FilteredElementCollector(doc, view.Id).OfClass(typeof(PathReinforcement))
                         .Cast<PathReinforcement>().ToList();

            foreach (var pr in inView)
            {
                // Bar length is in internal feet and is 0 when the parameter is missing.
                double barLenFt = pr.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1)?.AsDouble() ?? 0.0;
                var traj = ExtractPathLinePreferNonBar(doc, pr, barLenFt, axes, dirSel);
                // Path reinforcements without a straight trajectory are skipped and never count as
                // cover.
                if (traj == null) continue;

                var p0 = traj.GetEndPoint(0);
                var p1 = traj.GetEndPoint(1);

                var origin = (p0 + p1) * 0.5;
                // Falls back to global Z when no host normal can be derived.
                var N = GetHostPlaneNormal(doc, pr) ?? XYZ.BasisZ;
                var T = (p1 - p0).Normalize();
                // W is perpendicular to both T and N, so it lies in the host surface. Its sign
                // follows the order of T's end points, and the bar side below is measured against
                // this W.
                var W = T.CrossProduct(N).Normalize();

                // The host id ties the bar set to cells: coverage is tested only for cells on this
                // same host.
                var hostId = pr.get_Parameter(BuiltInParameter.HOST_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;

                // Определяем сторону стержней по фактическому набору (если найден)
                int sideSign = ExistingPrUtils.BarsSideSign(doc, view, pr, origin, W) ?? -1;

                int D_mm = GetBarDiaMm(doc, pr);
                int S_mm = GetSpacingMm(pr);
                // Area per metre of strip is the bar area πD²/4 in mm², times 1000/S bars per
                // metre, divided by 100 for cm². Example: Ø12 at 200 gives 113.1 × 5 / 100 = 5.655
                // cm²/m.
                double A_pr = Math.PI * D_mm * D_mm / 4.0 * (1000.0 / S_mm) / 100.0; // см²/м

                list.Add(new LocalPrInfo
                {
                    Id = pr.Id,
                    HostId = hostId,
                    Traj = traj,
                    Origin = origin,
                    Tangent = T,
                    Normal = N,
                    BarsDir = W,
                    TrajHalf = 0.5 * traj.Length,
                    BarLenFt = barLenFt,
                    SideSign = sideSign,
                    D_mm = D_mm,
                    S_mm = S_mm,
                    A_pr = A_pr
                });
            }
            return list;
        }

        // --- Траектория ДОПа ---
        internal static Line ExtractPathLinePreferNonBar(
          Document doc, PathReinforcement pr, double barLenFt, AxisPair axes, string dirSel)
        {
            // Gathers straight-line candidates from three sources: the fine geometry, including
            // nested instances and non-visible objects; dependent curve elements; and the location
            // curve. Curved pieces are ignored.
            var cands = new List<Line>();

            var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = true };
            var geom = pr.get_Geometry(opt);
            if (geom != null)
            {
                foreach (var gobj in geom)
                {
                    if (gobj is Line ln) { cands.Add(ln); continue; }
                    if (gobj is Curve cu && cu is Line ln2) { cands.Add(ln2); continue; }
                    if (gobj is GeometryInstance inst)
                    {
                        var instGeom = inst.GetInstanceGeometry();
                        if (instGeom == null) continue;
                        foreach (var go2 in instGeom)
                        {
                            if (go2 is Line ln3) { cands.Add(ln3); continue; }
                            if (go2 is Curve cu2 && cu2 is Line ln4) { cands.Add(ln4); continue; }
                        }
                    }
                }
            }

            foreach (var depId in pr.GetDependentElements(
                     new ElementClassFilter(typeof(CurveElement))))
            {
                if (!(doc.GetElement(depId) is CurveElement ce)) continue;
                if (ce.GeometryCurve is Line l) cands.Add(l);
            }

            if (pr.Location is LocationCurve lc && lc.Curve is Line l0) cands.Add(l0);
            // A null return makes the collector skip this path reinforcement.
            if (cands.Count == 0) return null;

            cands = ExistingPrUtils.PreferNonBarLines(cands, barLenFt);

            // пытаюсь исключить траекторию с осью стержней (если dirSel задан)
            if (!string.IsNullOrEmpty(dirSel) && dirSel.ToUpperInvariant() == "X" && axes != null && axes.X != null)
            {
                // In X mode, keeps lines with |cos| ≤ 0.2 against the X axis, that is about 78.5°
                // or more away from it. If none pass, the unfiltered list is kept rather than
                // returning nothing.
                var xAxis = NormalizeSafe(axes.X);
                var filtered = new List<Line>();
                for (int i = 0; i < cands.Count; i++)
                {
                    var dl = cands[i];
                    var dir = NormalizeSafe(dl.Direction);
                    if (Math.Abs(dir.DotProduct(xAxis)) <= 0.2) filtered.Add(dl);
                }
                if (filtered.Count > 0) cands = filtered;
            }
            // The same test is applied against the Y axis in Y mode; the mode string is compared
            // case-insensitively.
            if (!string.IsNullOrEmpty(dirSel) && dirSel.ToUpperInvariant() == "Y" && axes != null && axes.Y != null)
            {
                var yAxis = NormalizeSafe(axes.Y);
                var filtered = new List<Line>();
                for (int i = 0; i < cands.Count; i++)
                {
                    var dl = cands[i];
                    var dir = NormalizeSafe(dl.Direction);
                    if (Math.Abs(dir.DotProduct(yAxis)) <= 0.2) filtered.Add(dl);
                }
                if (filtered.Count > 0) cands = filtered;
            }

            // The first remaining candidate wins, so the source order above and the order returned
            // by PreferNonBarLines decide between equals.
            return cands[0];
        }

        // --- утилита ---
        private static XYZ NormalizeSafe(XYZ v)
        {
            // A null or near-zero vector becomes the X basis instead of being divided by a tiny
            // length.
            if (v == null) return XYZ.BasisX;
            var len = v.GetLength();
            if (len < 1e-12) return XYZ.BasisX;
            return v.Multiply(1.0 / len);
        }

        // --- Покрытие (без анкеровки) для DS внутри ДОПа ---
        private static bool IsCoveredByPR_NoAnch_Asym(Document doc, DsInfo d, LocalPrInfo pr, Dictionary<ElementId, List<XYZ>> vertCache)
        {
            // True when every vertex of the cell lies in the strip the bars sweep: within half the
            // trajectory length of Origin along T, and within one bar length on the bar side along
            // W. Distance along the normal is not tested.
            if (d.Host == null) return false;
            if (pr.HostId != d.Host.Id) return false;

            // A cell with no vertices is never covered, so an empty geometry read does not count
            // as cover.
            var verts = GetVerts(d.DS, 1.0, vertCache);
            if (verts == null || verts.Count == 0) return false;

            var P = pr.Origin;
            var W = pr.BarsDir;
            var T = pr.Tangent;
            if (W.CrossProduct(T).DotProduct(pr.Normal) < 0.0) T = T.Negate();

            double t = pr.TrajHalf;
            double Lb = pr.BarLenFt;
            int s = pr.SideSign;
            // SideSign picks the half-strip: negative gives [-L, 0] along W, and zero or positive
            // gives [0, L]. Example: with L = 1.5 ft and s = -1, a vertex at aW = -0.8 ft is
            // inside and one at +0.1 ft is outside.
            double a0 = (s < 0) ? -Lb : 0.0;
            double a1 = (s < 0) ? 0.0 : +Lb;

            foreach (var v in verts)
            {
                var VP = v - P;

                // контроль ВДОЛЬ стержней (width)
                double aW = VP.DotProduct(W);

                // контроль ВДОЛЬ пути (как прежде, без строгого учета направления)
                if (Math.Abs(VP.DotProduct(T)) > t + 1e-6) return false;
                // The 1e-6 ft tolerance lets vertices lying exactly on a strip edge count as
                // inside.
                if (aW < a0 - 1e-6 || aW > a1 + 1e-6) return false;
            }
            return true;
        }

        // --- Покрытие С анкеровкой для DS внутри ДОПа ---
        private static bool IsCoveredWithAnch(Document doc, DsInfo d, LocalPrInfo pr, double anchEffFt, Dictionary<ElementId, List<XYZ>> vertCache)
        {
            if (d.Host == null) return false;
            if (pr.HostId != d.Host.Id) return false;

            var verts = GetVerts(d.DS, 1.0, vertCache);
            if (verts == null || verts.Count == 0) return false;

            var P = pr.Origin;
            var W = pr.BarsDir;
            var T = pr.Tangent;
            if (W.CrossProduct(T).DotProduct(pr.Normal) < 0.0) T = T.Negate();

            double t = pr.TrajHalf;
            double Lb = pr.BarLenFt;
            int s = pr.SideSign;

            double aSameAbs = s * anchEffFt;                 // якорь на +W если s=+1, на -W если s=-1
            double aOppAbs = s * (Lb - anchEffFt);         // якорь с противоположной стороны
            double a0 = Math.Min(aSameAbs, aOppAbs);
            double a1 = Math.Max(aSameAbs, aOppAbs);

            foreach (var v in verts)
            {
                var VP = v - P;

                // контроль ВДОЛЬ стержней (width) — со СТОРОНЫ стержней
                double aW = VP.DotProduct(W);

                // контроль ВДОЛЬ пути (как прежде)
                if (Math.Abs(VP.DotProduct(T)) > t + 1e-6) return false;
                if (aW < a0 - 1e-6 || aW > a1 + 1e-6) return false;
            }
            return true;
        }

        // --- вершины DS ---
        private static List<XYZ> GetVerts(DirectShape ds, double tolMm, Dictionary<ElementId, List<XYZ>> cache)
        {
            if (ds == null) return new List<XYZ>();
            // Cached lists are returned as stored, including empty ones, so a failed read is not
            // repeated for the same id.
            if (cache != null && cache.TryGetValue(ds.Id, out var hit)) return hit;

            var list = DsHelpers.GetDsVertices(ds, tolMm) ?? new List<XYZ>();
            if (cache != null) cache[ds.Id] = list;
            return list;
        }

        // --- Траектория ДОПа (совсем простой вариант) ---
        // Берём стандартным способом первую найденную линию геометрии допа
        private static Line ExtractPathLine(PathReinforcement pr)
        {
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = true };
            var geom = pr.get_Geometry(opt);
            if (geom != null)
            {
                foreach (var g in geom)
                {
                    if (g is Line ln) return ln;
                    if (g is Curve cu && cu is Line ln2) return ln2;
                    if (g is GeometryInstance inst)
                    {
                        var ig = inst.GetInstanceGeometry();
                        if (ig == null) continue;
                        foreach (var g2 in ig)
                        {
                            if (g2 is Line ln3) return ln3;
                            if (g2 is Curve cu2 && cu2 is Line ln4) return ln4;
                        }
                    }
                }
            }
            if (pr.Location is LocationCurve lc && lc.Curve is Line l) return l;

            return null;
        }

        // --- якорь базовый в мм (фоллбек) ---
        private static int GetAnchBaseMmFromUI(UiState vm, int diaMm)
        {
            // Both lists are sorted ascending independently, so the i-th smallest anchorage pairs
            // with the i-th smallest diameter.
            var dias = ParseCsvIntListSafe(vm?.AddDiametersCsv);
            var ancs = ParseCsvIntListSafe(vm?.AnchorageCsv);
            // If either list is empty, the base anchorage is 400 mm.
            if (dias.Count == 0 || ancs.Count == 0) return 400;
            // A shorter anchorage list is padded with its last value, which is the largest after
            // sorting.
            while (ancs.Count < dias.Count && ancs.Count > 0)
                ancs.Add(ancs.Last());

            // Picks the first listed diameter not below the bar's. Example: diameters 10, 12, 16
            // and anchorages 300, 400 pad to 300, 400, 400; a 14 mm bar stops at index 2 and gets
            // 400.
            int idx = 0;
            while (idx < dias.Count && dias[idx] < diaMm) idx++;
            // A bar larger than every listed diameter runs past the end and is clamped to the last
            // anchorage.
            if (idx >= ancs.Count) idx = Math.Max(0, ancs.Count - 1);
            return ancs[idx];
        }

        private static List<int> ParseCsvIntListSafe(string csv)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(csv)) return list;
            // Commas and semicolons both separate values, and tokens that are not integers are
            // dropped. Example: "16; 10,x,12" gives 10, 12, 16.
            var parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
                if (int.TryParse(p.Trim(), out int v)) list.Add(v);
            list.Sort();
            return list;
        }

        // --- Покрытие С анкеровкой с явным знаком (жёстко зашитая логика) ---
        private static bool IsCoveredByPR_WithAnch_Asym(Document doc, DsInfo d, LocalPrInfo pr, double anchEffFt, Dictionary<ElementId, List<XYZ>> vertCache)
        {
            // Same strip as the no-anchorage test, but the window along W is cut by the effective
            // anchorage at both bar ends. Example: for s = +1, L = 2.0 ft and anch = 0.6 ft, the
            // window is [0.6, 1.4]; for s = -1 it mirrors to [-1.4, -0.6].
            if (d.Host == null) return false;
            if (pr.HostId != d.Host.Id) return false;

            // Reads through the shared cache. An empty vertex read returns false without being
            // cached, so it is read again on the next test.
            if (!vertCache.TryGetValue(d.Id, out var verts))
            {
                verts = DsHelpers.GetDsVertices(d.DS, 1.0);
                if (verts == null || verts.Count == 0) return false;
                vertCache[d.Id] = verts;
            }

            var P = pr.Origin;
            var W = pr.BarsDir;
            var T = pr.Tangent;
            if (W.CrossProduct(T).DotProduct(pr.Normal) < 0.0) T = T.Negate();

            double t = pr.TrajHalf;
            double Lb = pr.BarLenFt;
            // A SideSign of zero counts as the positive side, as in the no-anchorage test.
            double s = (pr.SideSign >= 0) ? 1.0 : -1.0; // фиксируем знак!

            double aSameAbs = s * anchEffFt;
            double aOppAbs = s * (Lb - anchEffFt);
            // Min and max keep a0 ≤ a1 for either sign.
            double a0 = Math.Min(aSameAbs, aOppAbs);
            double a1 = Math.Max(aSameAbs, aOppAbs);

            foreach (var v in verts)
            {
                var VP = v - P;
                double aW = VP.DotProduct(W);        // вдоль стержней
                if (Math.Abs(VP.DotProduct(T)) > t + 1e-6) return false; // вдоль пути
                if (aW < a0 - 1e-6 || aW > a1 + 1e-6) return false;        // окно
            }
            return true;
        }

        // --- ЛИРА № из DS ---
        private static string GetLiraNumber(DirectShape ds)
        {
            try
            {
                // Looks the parameter up by name. Text values are returned as stored and numeric
                // values are formatted in invariant culture. Any other storage type, a missing
                // parameter or an exception yields null, and callers then use the element id.
                var p = ds?.LookupParameter("Lira.№ Элемента");
                if (p != null && p.StorageType == StorageType.String) return p.AsString();
                // 006 makes the parameter a Number.
                if (p != null && p.StorageType == StorageType.Double && p.HasValue) return p.AsDouble().ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            return null;
        }

        // --- страховка по минималке анкеровки ---
        private static double EnforceMinAnchMm(int d_mm, double anch_mm)
        {
            // The floor is the larger of 15 bar diameters and, for 6, 8, 10 or 12 mm bars, 200 mm.
            // Example: Ø12 with 150 mm gives max(180, 200) = 200; Ø16 with 200 mm gives 240.
            double minFactor = 15.0 * d_mm;
            double minAbs = (d_mm == 6 || d_mm == 8 || d_mm == 10 || d_mm == 12) ? 200.0 : 0.0;
            double minReq = Math.Max(minFactor, minAbs);
            return Math.Max(anch_mm, minReq);
        }

        // --- нормаль поверхности хоста ---
        private static XYZ GetHostPlaneNormal(Document doc, PathReinforcement pr)
        {
            // Floors use global Z and walls use their orientation vector. Any other or missing
            // host falls back to the document's active view direction, then to Z; this is the
            // document's active view, not the view passed to Run.
            var hostId = pr.get_Parameter(BuiltInParameter.HOST_ID_PARAM)?.AsElementId()
                         ?? ElementId.InvalidElementId;

            Element host = (hostId != ElementId.InvalidElementId) ? doc.GetElement(hostId) : null;

            if (host is Floor) return XYZ.BasisZ;
            if (host is Wall w) return w.Orientation;

            // фоллбек: нормаль вида
            var vd = doc.ActiveView?.ViewDirection;
            if (vd != null && vd.GetLength() > 1e-9) return vd.Normalize();

            return XYZ.BasisZ;
        }

        // --- диаметр ДОПа ---
        private static int GetBarDiaMm(Document doc, PathReinforcement pr)
        {
            // First choice is the diameter of the first dependent rebar-in-system that has it,
            // rounded to whole millimetres.
            foreach (var depId in pr.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem))))
            {
                if (!(doc.GetElement(depId) is RebarInSystem rebar)) continue;

                var p2 = rebar.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                if (p2 != null && p2.StorageType == StorageType.Double)
                    return (int)Math.Round(UnitUtils.ConvertFromInternalUnits(p2.AsDouble(), UnitTypeId.Millimeters));
            }

            // Otherwise the diameter is parsed from the type text.
            string type = pr.get_Parameter(BuiltInParameter.RBS_REBAR_SYSTEM_ARRAY_TYPE_PARAM)?.AsString();
            if (!string.IsNullOrWhiteSpace(type))
            {
                // First pattern: a diameter sign (Ø, ø, N or ⌀) followed by up to three digits, so
                // "Ø16" gives 16.
                var m = Regex.Match(type.Trim(), @"[ØøN⌀]\s*(\d{1,3})");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int d))
                    return d;

                // Second pattern: a two- or three-digit number at the start or after whitespace
                // and not followed by a digit. In "A500 12" the 500 is skipped because it follows
                // a letter, giving 12.
                m = Regex.Match(type, @"(?:^|\s)(\d{2,3})(?:\D|$)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out d))
                    return d;
            }

            // 12 mm is used when neither source yields a value.
            return 12;
        }

        // --- шаг ДОПа (мм) ---
        private static int GetSpacingMm(PathReinforcement pr)
        {
            // The spacing is converted from feet and rounded to millimetres; it is 200 mm when
            // absent or not numeric.
            var p = pr.get_Parameter(BuiltInParameter.PATH_REIN_SPACING);
            if (p != null && p.StorageType == StorageType.Double)
                return (int)Math.Round(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters));
            return 200;
        }

        // ------------------- ШКАЛА: формат { "Rows": [ ... ] } -------------------

        private static List<ScaleRow> LoadScaleFromJson_FixedPath()
        {
            // The scale is read from one fixed location under the user's roaming application-data
            // folder; no other location is tried.
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuaviBex_Data", "LIRA_PathReinf", "ScaleForResult.json");

            // A missing file yields an empty scale, not an error.
            if (!File.Exists(path)) return new List<ScaleRow>();

            try
            {
                // The file is parsed as dynamic JSON, so each row is read through its Area, A, R,
                // G, B and IsOverflow fields. Any read, parse or conversion failure lands in the
                // catch and empties the whole scale.
                dynamic root = JsonConvert.DeserializeObject(File.ReadAllText(path));
                var list = new List<ScaleRow>();

                foreach (var r in root.Rows)
                {
                    var row = new ScaleRow
                    {
                        Area = (double)r.Area,
                        A = (byte)r.A,
                        R = (byte)r.R,
                        G = (byte)r.G,
                        B = (byte)r.B,
                        IsOverflow = (bool)r.IsOverflow
                    };
                    list.Add(row);
                }

                // сортирует по возрастанию Area, Overflow в конец
                list = list.OrderBy(x => x.IsOverflow ? double.PositiveInfinity : x.Area).ToList();

                // Rows are now ascending by Area with overflow rows last. OrderBy is stable, so
                // rows with equal areas keep their file order.
                return list;
            }
            catch
            {
                return new List<ScaleRow>();
            }
        }

        // выбор цвета по значению: первый ряд с Area >= value; если нет -> Overflow; если нет -> последний
        private static (byte A, byte R, byte G, byte B) PickScaleColorByValue(List<ScaleRow> scale, double valueCm2PerM)
        {
            // A null or empty scale gives opaque light grey.
            if (scale == null || scale.Count == 0)
                return (255, 200, 200, 200);

            foreach (var s in scale)
            {
                if (s.IsOverflow) continue;
                // The first bounded row whose Area is at least the value wins, so Area acts as an
                // upper limit. Example: with rows 1, 3, 5 and an overflow row, 3.2 picks the 5 row
                // and 6.0 the overflow row.
                if (valueCm2PerM <= s.Area + 1e-9)
                    return (s.A, s.R, s.G, s.B);
            }

            var inf = scale.FirstOrDefault(s => s.IsOverflow);
            if (inf != null) return (inf.A, inf.R, inf.G, inf.B);

            // Without an overflow row, values above every bound take the last row, which has the
            // largest Area after sorting.
            var last = scale[scale.Count - 1];
            return (last.A, last.R, last.G, last.B);
        }

        // Фоновый цвет
        private static (byte A, byte R, byte G, byte B) PickScaleBackground(List<ScaleRow> scale)
        {
            if (scale == null || scale.Count == 0)
                return (255, 200, 200, 200);
            // The first non-overflow row has the smallest Area after sorting; if every row is
            // overflow, the first row is used.
            var minNonOverflow = scale.FirstOrDefault(s => !s.IsOverflow) ?? scale[0];
            return (minNonOverflow.A, minNonOverflow.R, minNonOverflow.G, minNonOverflow.B);
        }

        /// <summary>
        /// Per-bar-set data built by CollectExistingPrInfosOnActiveView and read by the coverage
        /// and anchorage tests. Lengths are in Revit internal feet; diameter and spacing are in
        /// whole millimetres.
        /// </summary>
        private class LocalPrInfo
        {
            public ElementId Id;         // id пути (PathReinforcement)
            public ElementId HostId;     // хост траектории
            public Line Traj;            // ось траектории
            public XYZ Origin;           // середина оси
            public XYZ Tangent;          // ось пути (T)
            public XYZ Normal;           // нормаль поверхности (N)
            public XYZ BarsDir;          // фактическое направление стержней (W)
            public double TrajHalf;      // половина длины пути, ft
            public double BarLenFt;      // длина стержней ДОПа, ft
            public int SideSign;         // -1/+1 — сторона стержней относительно траектории (<0: [-L..0], >0: [0..+L])
            public int D_mm;             // диаметр, мм
            public int S_mm;             // шаг, мм
            public double A_pr;          // см²/м от ДОПа
        }

        /// <summary>
        /// One colour band: Area is its upper bound in cm²/m, A is the alpha that becomes surface
        /// transparency, and IsOverflow marks the band for values above all bounded rows.
        /// </summary>
        private class ScaleRow
        {
            public double Area;
            public byte A, R, G, B;
            public bool IsOverflow;
        }

        // --- Solid fill pattern для заливки ---
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            // Returns the first fill pattern element that is a solid fill, in collector order, or
            // InvalidElementId when there is none.
            foreach (var pat in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                var fp = pat.GetFillPattern();
                if (fp != null && fp.IsSolidFill) return pat.Id;
            }
            return ElementId.InvalidElementId;
        }

        // --- OGS со своим кэшем (для раскраски) ---
        private static OverrideGraphicSettings GetOrCreateOgs(
            Document doc,
            Dictionary<(byte A, byte R, byte G, byte B), OverrideGraphicSettings> cache,
            byte a, byte r, byte g, byte b,
            ElementId solidFillId)
        {
            // проверяем кэш
            var key = (r, g, b, a);
            // One settings object per colour and alpha is reused for every cell with that colour.
            if (cache.TryGetValue(key, out var ogs))
                return ogs;

            // создаем новый OGS
            ogs = new OverrideGraphicSettings();

            // сплошная заливка цветом из шкалы
            if (solidFillId != ElementId.InvalidElementId)
            {
                // Colour is applied only through the solid foreground pattern; without a solid
                // pattern the cell gets transparency alone.
                ogs.SetSurfaceForegroundPatternVisible(true);
                ogs.SetSurfaceForegroundPatternId(solidFillId);
                ogs.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(r, g, b));
            }

            // прозрачность
            int transparency = (int)Math.Round((255 - a) * 100.0 / 255.0);
            // Alpha 255 maps to 0 % transparency and alpha 0 to 100 %; alpha 128 gives round(127 ×
            // 100 / 255) = 50. The clamp keeps the value within Revit's 0–100 range.
            transparency = Math.Max(0, Math.Min(100, transparency));
            ogs.SetSurfaceTransparency(transparency);

            cache[key] = ogs;
            return ogs;
        }
    }

}
