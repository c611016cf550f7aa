/*
 * Creates Revit PathReinforcement elements for DsPatch groups whose DsInfo members need more steel
 * area, in one direction and face, than the background mesh gives. PlaceForPatches runs the
 * process. It picks one mode from the UI state and gathers the existing path reinforcement on the
 * active view. It then drops members that reinforcement already covers and sizes an extra bar
 * diameter from the remaining surplus. BuildCenterLineForPatch supplies the trajectory, bar
 * length, additional offset and flip for each new element. The other helpers read back existing
 * elements and test whether a member's vertices fit inside a bar zone shortened by anchorage.
 * Anchorage lookup reads the static vmRef, so SetVm must run first for UI values to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using LIRA_PathReinf;
using LIRA_PathReinf.Models;
using LIRA_PathReinf.UI;
using System.Text.RegularExpressions;
using static LIRA_PathReinf.ExistingPrUtils;


internal static class PathReinPlacer
{
    /// <summary>
    /// Shared static state for the whole process. GetAnchorageForDiaFromUI reads it, and while it
    /// is null that lookup returns 400 mm for every diameter.
    /// </summary>
    public static LIRA_PathReinf.UI.UiState vmRef;  // сюда кладём ссылку на текущий UI из RebarModuleCommand



    /// <summary>
    /// Returns the number of elements created. It returns 0 without opening a transaction when
    /// patches is null or empty, or when no single mode can be resolved from vm. Every element is
    /// created inside one transaction that is committed after the loop. A Revit Transaction
    /// disposed without Commit is rolled back, so an exception inside the loop leaves none of this
    /// call's elements in the document.
    /// </summary>
    public static int PlaceForPatches(
    Document doc,
    List<DsPatch> patches,
    UiState vm,
    AxisPair axes,
    Action<string> log)
    {
        if (patches == null || patches.Count == 0) return 0;

        // выбранный режим и РЕАЛЬНАЯ арматура для него (как в KP-модуле)
        string singleMode, singleBarName;
        // When no mode resolves, nothing is placed. The resolved mode string also decides which
        // existing path reinforcement is collected for the coverage checks below.
        if (!TrySelectSingleModeFromVm(vm, log, out singleMode, out singleBarName))
            return 0;

        // инфо о локальной ЗС только по выбранному режиму
        List<ExistingPrUtils.LocalPrInfo> localPr =
            ExistingPrUtils.CollectExistingPrInfosOnActiveView(doc, axes, singleMode);



        // 3) Подготовка (БЕЗ рандомного выбора двух режимов)
        var partIndex =
            new Dictionary<ElementId, List<XYZ>>();

        // Берём шаг и диаметр фона из UI КАК ЕСТЬ
        int backgroundSMm = vm.BackgroundSpacingMm;
        // The background spacing in feet serves two purposes. It becomes the spacing of every
        // created element, and it is the cell size BuildCenterLineForPatch uses to widen the
        // trajectory.
        double backgroundS = UnitUtils.ConvertToInternalUnits(backgroundSMm, UnitTypeId.Millimeters);

        int backgroundDMm = vm.BackgroundDiameterMm;

        // Area the background mesh already supplies, in cm²/m as the callee's name says. A member
        // must exceed it to need extra bars, and the surplus above it drives the bar diameter.
        double A_bg = ReinforcementMath.BackgroundThresholdCm2PerM(
            vm.BackgroundDiameterMm, vm.BackgroundSpacingMm);

        // Списки амплитуд диаметров и анкеровок из UI
        var dCandidatesMm = ParseCsvIntList(vm.AddDiametersCsv);   // например: 12,14,16,18
        // Both lists come back sorted ascending and are paired by index, so the n-th smallest
        // diameter gets the n-th smallest anchorage. A shorter anchorage list is padded with its
        // last value. An empty anchorage list stays empty and later yields 0 through
        // LastOrDefault.
        var anchCandidates = ParseCsvIntList(vm.AnchorageCsv);     // например: 28,36,44,52

        // Страхуем совпадение длин (если анкеровок меньше диаметров)
        while (anchCandidates.Count < dCandidatesMm.Count && anchCandidates.Count > 0)
            anchCandidates.Add(anchCandidates.Last());

        // тип зоны армирования по умолчанию
        ElementId pathReinTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.PathReinforcementType);

        // крюки не задаём
        ElementId noHookTypeId = ElementId.InvalidElementId;

        int createdTotal = 0;

        // All patches share this single transaction, so the coverage data in localPr reflects the
        // view before this call's elements exist.
        using (var tx = new Transaction(doc, "LIRA PR – Place by patches (single Tx)"))
        {
            tx.Start();

            foreach (var p in patches)
            {
                // DS с заметным достатком (выбранного для партиции направления)
                var defs = p.Members
                    .Where(d => SelectAsByKey(d, p.Key) > A_bg + 1e-9)
                    .ToList();

                // Only members whose AS for the patch key is strictly above A_bg + 1e-9 are kept.
                // A patch with no such member is skipped.
                if (defs.Count == 0) continue;

                // Уже покрыто существующей ЗС?
                var defsNotCovered = new List<DsInfo>();
                // A member is dropped as soon as any element in localPr covers it. The same
                // partIndex dictionary is passed to every such check across all patches of this
                // call.
                foreach (var d in defs)
                {
                    bool covered = false;
                    foreach (var prInfo in localPr)
                    {
                        if (IsCoveredByPR_NoAnch_Asym(doc, d, prInfo, partIndex))
                        {
                            covered = true;
                            break;
                        }
                    }
                    if (!covered) defsNotCovered.Add(d);
                }
                if (defsNotCovered.Count == 0) continue;

                // ---- SOLVER из KP: «заметный с запасом» ----
                // 1) Собираем добротность-по-участку Dp (берём MAX по пачке для выбранного направления)
                double AsByKeyMax = 0.0;
                // The patch is sized by its worst uncovered member: Dp is the largest AS among
                // them minus A_bg.
                foreach (var d in defsNotCovered)
                {
                    double AsByKey = SelectAsByKey(d, p.Key);   // берем только нужное AS по выбранному режиму

                    if (AsByKey > AsByKeyMax)
                        AsByKeyMax = AsByKey;
                }

                // превышение над фоном
                double Dp = AsByKeyMax - A_bg;

                if (Dp <= 1e-6)
                    continue;   // ничего добавлять не надо на этом участке





                double dpp = Math.Max(0.0, Dp);
                if (dpp <= 1e-6) continue;

                // This gives the bar diameter whose area equals the surplus per background
                // spacing. Worked example: Dp = 5 cm²/m and spacing 200 mm give 5·100·0.2 = 100
                // mm² per bar. Then d = √(4·100/π) ≈ 11.28 mm, which rounds up to 12 from a list
                // 12,14,16.
                double calc_d_mm = Math.Sqrt(dpp * 100.0 * (backgroundSMm / 1000.0) * 4.0 / Math.PI);
                // The value rounds up to the first listed diameter not smaller than calc_d_mm.
                // Above the largest listed diameter, the largest one is taken. With an empty list,
                // the ceiling of calc_d_mm is taken.
                int d_sel_mm = RoundUpToList(calc_d_mm, dCandidatesMm);
                double d_sel_ft = UnitUtils.ConvertToInternalUnits(d_sel_mm, UnitTypeId.Millimeters);

                // The anchorage pairs with the selected diameter's index. An empty diameter list
                // gives −1 here, so the last anchorage, or 0, is used.
                int iAnch = IndexInListOrNearestUp(d_sel_mm, dCandidatesMm);
                int anchBaseMm = (iAnch >= 0 && iAnch < anchCandidates.Count)
                    ? anchCandidates[iAnch]
                    : anchCandidates.LastOrDefault();

                // Despite its name, this holds the background bar diameter in feet. It is passed
                // as d_bg_ft and only enters the cover and offset arithmetic.
                double s_ft = UnitUtils.ConvertToInternalUnits(backgroundDMm, UnitTypeId.Millimeters);

                double barLenFt;
                double addlOffsetFt;
                bool flip;

                // Only the uncovered members go in, so the trajectory and extensions ignore strips
                // existing reinforcement already handles. perDsUtil is null, so each member's load
                // level is computed from its AS.
                var centerLine = BuildCenterLineForPatch(
                    doc,
                    new DsPatch(p.Key, defsNotCovered, 0.0),
                    backgroundS,
                    d_sel_ft,
                    d_sel_mm,
                    backgroundSMm,
                    anchBaseMm,
                    s_ft,
                    vm,
                    axes,
                    out barLenFt,
                    out addlOffsetFt,
                    out flip,
                    null,
                    0.0);

                // A null trajectory means the host or plane is missing, or no member had vertices
                // or a bounding box; that patch is skipped.
                if (centerLine == null)
                    continue;

                // This can be InvalidElementId when no bar type in the document reports a positive
                // diameter.
                ElementId barTypeId = PickRebarBarTypeByMmSmart(doc, d_sel_mm);

                // The host is re-fetched by the patch key's host id. Both hook types are
                // InvalidElementId, so the bars get no hooks.
                var pr = PathReinforcement.Create(
                    doc,
                    doc.GetElement(p.Key.Host.Id),
                    new List<Curve> { centerLine },
                    flip,
                    pathReinTypeId,
                    barTypeId,
                    noHookTypeId,
                    noHookTypeId);

                if (pr == null)
                    continue;

                // Each parameter is written only when it exists and is writable; otherwise the
                // type's value stays.
                var pSpacing = pr.get_Parameter(BuiltInParameter.PATH_REIN_SPACING);
                if (pSpacing != null && !pSpacing.IsReadOnly)
                    pSpacing.Set(backgroundS);

                var pBarLen = pr.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1);
                if (pBarLen != null && !pBarLen.IsReadOnly)
                    pBarLen.Set(barLenFt);

                var pAddl = pr.get_Parameter(
                    BuiltInParameter.PATH_REIN_ADDL_OFFSET);
                if (pAddl != null && !pAddl.IsReadOnly)
                    pAddl.Set(addlOffsetFt);

                // The label written here, such as "верх Y доп", is what SelectAsByKeyOrVm parses
                // when this element is later read back as existing reinforcement.
                var pPartition = pr.get_Parameter(
                    BuiltInParameter.NUMBER_PARTITION_PARAM);
                if (pPartition != null && !pPartition.IsReadOnly)
                    pPartition.Set(GetPartitionName(p.Key));

                createdTotal++;
            }
            tx.Commit();
        }

        return createdTotal;
    }







    /// <summary>
    /// Returns the bar type's diameter in millimetres, or 0 when none can be read; 0 excludes the
    /// type in PickRebarBarTypeByMmSmart. The built-in diameter parameter is tried first, then
    /// public double properties looked up by name through reflection. Property values are taken as
    /// internal feet.
    /// </summary>
    private static double GetRebarTypeDiaMmCompat(RebarBarType t)
    {
        if (t == null) return 0.0;

        // 1) Параметр диаметра стержня (internal feet)
        var p = t.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
        if (p != null && p.StorageType == StorageType.Double)
            return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);

        // 2) Старый стиль: BarNominalDiameter / BarDiameter
        var pi = typeof(RebarBarType).GetProperty(
            "BarNominalDiameter",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // Reflection avoids a compile-time dependency on either property; a missing property or a
        // non-double value simply moves on to the next attempt.
        if (pi != null)
        {
            var v = pi.GetValue(t, null);
            if (v is double)
            {
                double ft = (double)v;
                return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
            }
        }

        pi = typeof(RebarBarType).GetProperty(
            "BarDiameter",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (pi != null)
        {
            var v = pi.GetValue(t, null);
            if (v is double)
            {
                double ft = (double)v;
                return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
            }
        }

        // 3) Фоллбэк: просто 0 (типа не считаем подходящим по диаметру)
        return 0.0;
    }




    /// <summary>
    /// Sums the areas, in cm²/m, of every element in prInfos that fully contains member d once its
    /// anchorage is scaled by load. Unlike BestPrAreaForDs, Dp here is the whole AS picked from vm,
    /// and A_bg appears in the level's denominator instead of being subtracted.
    /// </summary>
    internal static double SumPrAreaForDs(
    Document doc,
    DsInfo d,
    List<LocalPrInfo> prInfos,
    double A_bg,
    UiState vm)
    {
        double sumAreaCm2Pm = 0.0;

        // как считать добротность участка (если это ваша реализация)
        double AS = ExistingPrUtils.SelectASByVm(d, vm);
        double Dp = Math.Max(0.0, AS);

        if (Dp <= 1e-9)
            return 0.0;

        foreach (var pr in prInfos)
        {
            // площадь ЗС по той же логике, что и в конструкторе
            double prArea =
                Math.PI * pr.D_mm * pr.D_mm / 4.0 *
                (1000.0 / pr.S_mm) / 100.0;

            // prArea converts a bar diameter and spacing to cm²/m: one bar's area in mm² times
            // bars per metre, divided by 100. For D 12 and S 200: 113.1 · 5 = 565.5 mm²/m, which
            // gives 5.655 cm²/m.
            if (prArea <= 1e-9)
                continue;

            // доля этой ЗС в покрытии участка
            double prLevel = Dp / (prArea + A_bg);
            // The base anchorage scales with the share of demand this element carries.
            // EnforceMinAnchMm then raises it to at least 15·d, and to at least 200 mm for d of
            // 6–12.
            double anchEff_mm =
                EnforceMinAnchMm(pr.D_mm, pr.AnchBaseMm * prLevel);

            double anchEffFt =
                UnitUtils.ConvertToInternalUnits(anchEff_mm, UnitTypeId.Millimeters);

            if (!IsDsFullyInsidePrWithAnch(doc, d, pr, anchEffFt))
                continue;   // участок не покрыт этой ЗС с учётом 15·d_i и 200 мм

            sumAreaCm2Pm += prArea;
        }

        return sumAreaCm2Pm;
    }







    /// <summary>
    /// Builds one LocalPrInfo per PathReinforcement visible in the active view; the result is empty
    /// when there is no active view. Elements whose trajectory line cannot be found are skipped.
    /// Anchorage comes from the UI lists through vmRef, so the results depend on SetVm having run.
    /// </summary>
    internal static List<LocalPrInfo> CollectExistingPrInfosOnActiveView(Document doc)
    {
        var view = doc.ActiveView;
        var result = new List<LocalPrInfo>();
        if (view == null) return result;

        var prs = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(PathReinforcement))
            .Cast<PathReinforcement>()
            .ToList();

        foreach (var pr in prs)
        {
            // A missing length parameter gives 0. ExtractPathLinePreferNonBar then treats every
            // candidate line as a non-bar line.
            double barLenFt = pr.get_Parameter(
                    BuiltInParameter.PATH_REIN_LENGTH_1)?
                .AsDouble() ?? 0.0;

            var line = ExtractPathLinePreferNonBar(pr, barLenFt);
            if (line == null) continue;

            var a = line.GetEndPoint(0);
            var b = line.GetEndPoint(1);

            var origin = (a + b) * 0.5;
            // barsDir = tangent × normal is perpendicular to the trajectory within the host plane.
            // IsDsFullyInsidePrWithAnch measures bar-length positions along it.
            var normal = GetHostPlaneNormal(doc, pr) ?? XYZ.BasisZ;
            var tangent = (b - a).Normalize();
            var barsDir = tangent.CrossProduct(normal).Normalize();

            int d_mm = GetBarDiaMm(doc, pr);
            int S_mm = GetSpacingMm(pr);
            int anchBaseMm = GetAnchorageForDiaFromUI(d_mm);

            // A missing partition parameter gives an empty string. SelectAsByKeyOrVm then falls
            // back to the vm flags.
            result.Add(new LocalPrInfo
            {
                Id = pr.Id,
                Traj = line,
                Origin = origin,
                Tangent = tangent,
                Normal = normal,
                BarsDir = barsDir,
                TrajHalf = 0.5 * line.Length,
                BarLenFt = barLenFt,
                D_mm = d_mm,
                S_mm = S_mm,
                AnchBaseMm = anchBaseMm,
                Partition = pr.get_Parameter(
                        BuiltInParameter.NUMBER_PARTITION_PARAM)?
                    .AsString() ?? ""
            });
        }

        return result;
    }






    /// <summary>
    /// Returns the largest area (cm²/m) among elements that fully contain d with load-scaled
    /// anchorage, or 0 if none does. Each element's own partition label chooses which AS is used.
    /// </summary>
    private static double BestPrAreaForDs(
    Document doc,
    DsInfo d,
    List<LocalPrInfo> prs,
    double A_bg,
    UiState vm)
    {
        double best = 0.0;

        foreach (var pr in prs)
        {
            // S[см²/м] — стандартная площадь ЗС
            double S_cm2pm = Math.PI * pr.D_mm * pr.D_mm / 4.0 *
                             (1000.0 / pr.S_mm) / 100.0;

            if (S_cm2pm <= 1e-9) continue;

            // AS для текущего ДС и режима
            double AS = SelectAsByKeyOrVm(d, pr.Partition, vm);

            // Dp = остаток потребности
            double Dp = Math.Max(0.0, AS - A_bg);
            // Elements whose partition's AS does not exceed A_bg contribute nothing. The level is
            // Dp over this element's area. For example, Dp 3 and area 5.655 give ≈0.53, so a 400
            // mm base anchorage scales to ≈212 mm before the minimum is applied.
            if (Dp <= 1e-9) continue;

            // Уровень нагрузки i  (как в KP-модуле)
            double level = Dp / S_cm2pm;

            // анкеровка ЗС с линейным смещением
            double anchEff_mm = EnforceMinAnchMm(pr.D_mm, pr.AnchBaseMm * level);
            double anchEffFt = UnitUtils.ConvertToInternalUnits(anchEff_mm, UnitTypeId.Millimeters);

            // покрытие ДС полосой ± L/2 ± анкеровка
            if (!IsDsFullyInsidePrWithAnch(doc, d, pr, anchEffFt))
                continue;

            // выбираем максимальную S*
            best = Math.Max(best, S_cm2pm);
        }

        return best;
    }

    /// <summary>
    /// Picks one of the four AS values. isBottom is true when Level contains "Верх", and that
    /// selects AS2 or AS4. Any Direction other than "X", including null, takes the Y branch.
    /// </summary>
    private static double SelectAsByKey(DsInfo d, PatchKey key)
    {
        bool isBottom = key.Level?.Contains("Верх") ?? false;

        if (key.Direction == "X")
        {
            if (!isBottom)    return d.AS1_Full;   // НИЗ X
            else              return d.AS2_Full;   // ВЕРХ X
        }
        else
        {
            if (!isBottom)    return d.AS3_Full;   // НИЗ Y
            else              return d.AS4_Full;   // ВЕРХ Y
        }
    }





    /// <summary>
    /// Maps a partition label to an AS value and falls back to the vm flags when the label is not
    /// recognised.
    /// </summary>
    private static double SelectAsByKeyOrVm(
    DsInfo d,
    string partition,
    UiState vm)
    {
        // The label is trimmed and lower-cased, so "верх X доп" from GetPartitionName matches the
        // "верх"/"x" test. The "верх" tests run before the "низ" tests. The "x" and "y" tests are
        // plain substring checks on the whole label.
        string p = (partition ?? "").Trim().ToLowerInvariant();

        // основная ветка — по подписи партиции
        if (p.Contains("верх") && p.Contains("x")) return d.AS2_Full;   // верх X
        if (p.Contains("верх") && p.Contains("y")) return d.AS4_Full;   // верх Y
        if (p.Contains("низ") && p.Contains("x")) return d.AS1_Full; // низ X
        if (p.Contains("низ") && p.Contains("y")) return d.AS3_Full; // низ Y


        // фоллбэк — как в KP-модуле: максимум по всем выбранным режимам
        var values = new List<double>(4);
        // Each checked mode adds its AS, and the largest one wins. Because maxV starts at 0,
        // all-negative values give 0. A null vm adds nothing, which leads to the AS1 default.
        if (vm?.LowX == true) values.Add(d.AS1_Full);
        if (vm?.TopX == true) values.Add(d.AS2_Full);
        if (vm?.LowY == true) values.Add(d.AS3_Full);
        if (vm?.TopY == true) values.Add(d.AS4_Full);

        // если вообще ничего не выбрано – считаем как режим «НИЗ X»
        if (values.Count == 0)
            return d.AS1_Full;

        double maxV = 0.0;
        foreach (var v in values)
        {
            if (v > maxV)
                maxV = v;
        }
        return maxV;
    }

    /// <summary>
    /// Покрывает ли ЗС участок ДСЗ:
    ///   - по дуге: [0, L/2] ⊂ [–A_eff, L/2 + A_eff]
    ///   - по длине стержня: [A_eff, L - A_eff] ⊂ [–A_eff, L + A_eff]
    /// где L – длина стержня (BarLenFt),  U – глубина от оси ЗС,
    /// A_eff – анкеровка с учётом нагрузки (anchEffFt).
    /// </summary>
    private static bool IsDsFullyInsidePrWithAnch(
        Document doc,
        DsInfo d,
        LocalPrInfo pr,
        double anchEffFt)
    {
        // A member's shape is its DS vertices, or the 8 bounding-box corners when none exist.
        // Without either, it is reported as not covered.
        var verts = d.DS != null
            ? DsHelpers.GetDsVertices(d.DS, 1.0)
            : null;

        if (verts == null || verts.Count == 0)
        {
            if (d.Bbox != null)
                verts = BboxCorners(d.Bbox).ToList();
            else
                return false;
        }

        var origin = pr.Origin;
        var u = pr.BarsDir;
        var t = pr.Tangent;

        // Flips the tangent so that u, t and the normal form a right-handed frame. The sign of vt
        // stays consistent, although only its absolute value is tested.
        if (u.CrossProduct(t).DotProduct(pr.Normal) < 0.0)
            t = t.Negate();

        double halfHeight = pr.TrajHalf;  // L/2 дуги
        // BarLenFt is the full bar length L, and positions s are measured from the trajectory
        // midpoint along BarsDir.
        double halfBar = pr.BarLenFt;   // L стержня
        const double eps = 1e-6;

        foreach (var v in verts)
        {
            var dvec = v - origin;

            double s = dvec.DotProduct(u);          // вдоль длины стержня
            double vt = dvec.DotProduct(t);          // вдоль дуги

            // 1) Вдоль длины стержня: [A_eff, L - A_eff]
            if (Math.Abs(s) > halfBar + eps)
                return false;

            // Every vertex must satisfy anchEff ≤ |s| ≤ L − anchEff and |vt| ≤ TrajHalf, each with
            // a 1e-6 tolerance. The first vertex that fails returns false. For example, L = 3 ft
            // and anchorage 0.5 ft accept |s| only within [0.5, 2.5] ft.
            double sAbs = Math.Abs(s);
            if (sAbs + eps < anchEffFt)
                return false;

            if ((halfBar - sAbs) + eps < anchEffFt)
                return false;

            // 2) Вдоль дуги: контур внутри 2b прямоугольника
            if (Math.Abs(vt) > halfHeight + eps)
                return false;
        }

        // все вершины удовлетворяют и ограничениям по длине, и по дуге
        return true;
    }


    // L — длина стержня (BarLenFt)
    private static Line ExtractPathLinePreferNonBar(PathReinforcement pr, double barLenFt)
    {
        // Returns the trajectory line of an existing element, or null when no line is found.
        // Candidates come from the element's geometry, including lines nested in geometry
        // instances, from dependent curve elements, and from its location curve. Lines about as
        // long as a bar are treated as bars and avoided.
        var candidates = new List<Line>();

        // Fine detail with non-visible objects included, so the sketch or path curves appear in
        // the geometry alongside the bars.
        var opt = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = true
        };

        var ge = pr.get_Geometry(opt);

        if (ge != null)
        {
            foreach (var obj in ge)
            {
                // 1) top-level Line
                if (obj is Line lTop)
                {
                    candidates.Add(lTop);
                }
                else
                {
                    // 2) top-level Curve
                    if (obj is Curve curve && curve is Line lCurve)
                    {
                        candidates.Add(lCurve);
                        continue;
                    }

                    // 3) GeometryInstance → дочерняя геометрия
                    if (obj is GeometryInstance gi)
                    {
                        var childGe = gi.GetInstanceGeometry();
                        if (childGe == null) continue;

                        foreach (var childObj in childGe)
                        {
                            if (childObj is Line lChild)
                            {
                                candidates.Add(lChild);
                            }
                            else if (childObj is Curve childCurve)
                            {
                                if (childCurve is Line lChildCurve)
                                    candidates.Add(lChildCurve);
                            }
                        }
                    }
                }
            }
        }
        var doc = pr.Document;

        // 2) линии из зависимых CurveElement
        var depIds = pr.GetDependentElements(new ElementClassFilter(typeof(CurveElement)));
        foreach (var id in depIds)
        {
            if (doc.GetElement(id) is CurveElement ce &&
                ce.GeometryCurve is Line lCurve)
            {
                candidates.Add(lCurve);
            }
        }

        // 3) ось из Location
        if (pr.Location is LocationCurve lc &&
            lc.Curve is Line l1)
        {
            candidates.Add(l1);
        }

        if (candidates.Count == 0)
            return null;

        // допуск по длине: ≥5% от длины стержня и ≥10 мм
        double lenTolFt = barLenFt > 1e-9
            ? Math.Max(0.05 * barLenFt,
                       UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters))
            : 0.0;

        // Lines within the length tolerance of the bar length count as bars. For L = 3 ft, the
        // tolerance is max(0.15 ft, 10 mm ≈ 0.033 ft) = 0.15 ft, so lines between 2.85 and 3.15 ft
        // are excluded. When L is 0, no line is excluded.
        var nonBar = barLenFt > 1e-9
    ? candidates
        .Where(l => Math.Abs(l.Length - barLenFt) > lenTolFt)
        .ToList()
    : candidates.ToList();

        // The shortest non-bar line wins. When every line looks like a bar, the one whose length
        // differs most from L is returned.
        if (nonBar.Count > 0)
        {
            return nonBar.OrderBy(l => l.Length).First();
        }

        // иначе возвращаем самый «непохожий» по длине
        return candidates
            .OrderByDescending(l => Math.Abs(l.Length - barLenFt))
            .First();
    }




    /// <summary>
    /// Returns the normal used for the element's frame. Floor hosts give +Z and wall hosts give the
    /// wall's orientation. Any other host, or a missing host id, falls back to the active view
    /// direction, and then to +Z.
    /// </summary>
    private static XYZ GetHostPlaneNormal(Document doc, PathReinforcement pr)
    {
        var hostId = pr.get_Parameter(BuiltInParameter.HOST_ID_PARAM)
                     ?.AsElementId() ?? ElementId.InvalidElementId;
        var host = hostId != ElementId.InvalidElementId ? doc.GetElement(hostId) : null;

        if (host is Floor) return XYZ.BasisZ;
        if (host is Wall wall) return wall.Orientation;

        // Фоллбек: нормаль экрана
        var normal = doc.ActiveView?.ViewDirection;
        if (normal != null && normal.GetLength() > 1e-9) return normal.Normalize();

        return XYZ.BasisZ;
    }

    /// <summary>
    /// Takes the rounded diameter of the first dependent rebar-in-system element that has a double
    /// diameter parameter. Otherwise it parses the bar-type string, and finally defaults to 12 mm.
    /// </summary>
    private static int GetBarDiaMm(Document doc, PathReinforcement pr)
    {
        var ids = pr.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem)));
        foreach (var id in ids)
        {
            if (doc.GetElement(id) is RebarInSystem ris)
            {
                var p = ris.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                if (p != null && p.StorageType == StorageType.Double)
                {
                    double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
                    return (int)Math.Round(mm);
                }
            }
        }
        int fallback = ParseDiameterFromTypeString(pr.get_Parameter(BuiltInParameter.PATH_REIN_TYPE_1)?.AsString());
        return (fallback > 0) ? fallback : 12;
    }

    /// <summary>
    /// Returns 0 when no diameter can be found in s.
    /// </summary>
    private static int ParseDiameterFromTypeString(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        s = s.Trim();
        // First choice is a diameter sign followed by 1–3 digits; "Ø16 A500" gives 16.
        var m = Regex.Match(s, @"[Øø⌀]\s*(\d{1,3})");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int d1)) return d1;
        // Second choice is 2–3 digits at the start or after whitespace, followed by a non-digit or
        // the end; "16 A500" gives 16. Digits glued to letters, as in "A500", do not match.
        m = Regex.Match(s, @"(?:^|\s)(\d{2,3})(?:\D|$)");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int d2)) return d2;
        return 0;
    }


    /// <summary>
    /// Spacing in whole millimetres. When the parameter is absent, 200 is assumed.
    /// </summary>
    private static int GetSpacingMm(PathReinforcement pr)
    {
        var p = pr.get_Parameter(BuiltInParameter.PATH_REIN_SPACING);
        if (p != null)
        {
            double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
            return (int)Math.Round(mm);
        }
        return 200;
    }

    /// <summary>
    /// Берём anchorage (мм) по диаметру из UI-таблицы:
    /// находим первый диаметр из VM.AddDiametersCsv, не меньший заданного, и возвращаем соответствующий номер из VM.AnchorageCsv.
    /// </summary>
    internal static int GetAnchorageForDiaFromUI(int diaMm)
    {
        // The vm comes from the static vmRef, not from a parameter. With vmRef null, or either
        // list empty, 400 is returned.
        var vm = vmRef;

        // страховка: если контекст не инициализирован — 400
        var dList = ParseCsvIntListSafe(vm?.AddDiametersCsv);
        var aList = ParseCsvIntListSafe(vm?.AnchorageCsv);

        if (dList.Count == 0 || aList.Count == 0)
            return 400;

        // чтобы длины совпадали: подтягиваем последний номер анкеровки при необходимости
        while (aList.Count < dList.Count)
            aList.Add(aList.Last());

        // индекс первого диаметра, не меньшего заданного
        int idx = 0;
        // Picks the first diameter not smaller than diaMm. For lists 12,14,16 / 28,36,44 and diaMm
        // 13, idx is 1, which gives 36.
        for (; idx < dList.Count; idx++)
        {
            if (dList[idx] >= diaMm) break;
        }
        // Above the largest diameter, idx equals dList.Count. It is clamped only if that lies past
        // aList, so a longer anchorage list returns its entry at that index.
        if (idx >= aList.Count) idx = Math.Max(0, aList.Count - 1);

        return aList[idx];
    }

    /// <summary>
    /// Splits on commas and semicolons, skips entries that are not integers, and returns the values
    /// sorted ascending; null or blank input gives an empty list.
    /// </summary>
    private static List<int> ParseCsvIntListSafe(string csv)
    {
        var res = new List<int>();
        if (string.IsNullOrWhiteSpace(csv)) return res;

        var parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            if (int.TryParse(p.Trim(), out var v))
                res.Add(v);
        }
        res.Sort();
        return res;
    }



    /// <summary>
    /// Строит центральную линию (Line.CreateBound) для патча:
    /// осевой куб, «доплытие», нормаль-упоры, направление barsDir и флаг flip.
    /// </summary>
    internal static Curve BuildCenterLineForPatch(
    Document doc,
    DsPatch patch,
    double s_ft,
    double d_sel_ft,
    int d_sel_mm,
    int s_mm,
    int anchBaseMm,
    double d_bg_ft,
    UiState vm,
    AxisPair axes,
    out double barLenFt,
    out double addlOffsetFt,
    out bool flip,
    Dictionary<ElementId, double> perDsUtil = null,
    double A_bg_cm2pm = 0.0)
    {
        // The out values are reset first, so every early null return leaves the length and offset
        // at 0 and flip false. Returns null when the host, its plane, or the members are missing.
        // Otherwise the line sits at the near end of the bar run, offset along the normal, and
        // spans the member extent across the bars rounded to whole spacings.
        barLenFt = 0.0;
        addlOffsetFt = 0.0;
        flip = false;

        var key = patch.Key;
        var host = key.Host;
        if (host == null || host.Plane == null)
            return null;

        if (patch.Members == null || patch.Members.Count == 0)
            return null;

        var plane = host.Plane;
        var normalPl = plane.Normal.Normalize();

        // ================== 1. Оси заметности для этого куба ==================
        XYZ uDir, vDir;                    // uDir — вдоль арматуры, vDir — поперёк
        // sAlongXAtAll decides whether the bars' length is measured along uDir (true) or vDir
        // (false).
        bool sAlongXAtAll = (key.Direction == "X");

        // plane-стена/перекрытие
        if (host.Kind == HostKind.Slab)
        {
            // Глобальные оси из страницы 2
            XYZ axGX = ProjectVectorOnPlane(axes?.X ?? XYZ.BasisX, plane);
            XYZ axGY = ProjectVectorOnPlane(axes?.Y ?? XYZ.BasisY, plane);

            // If a global axis is parallel to the slab normal, its projection vanishes and the
            // plane's own axes are used.
            if (axGX.GetLength() < 1e-9) axGX = plane.XVec;
            if (axGY.GetLength() < 1e-9) axGY = plane.YVec;

            axGX = axGX.Normalize();
            axGY = axGY.Normalize();

            // Для ЛЮБОГО куба (X, Y, верх/низ):
            // uDir = глобальная ось X в плоскости
            uDir = axGX;

            // vDir (поперёк) = ортогональное направление в плоскости
            vDir = normalPl.CrossProduct(uDir);
            if (vDir.GetLength() < 1e-9)
                vDir = plane.YVec;
            // vDir is the in-plane perpendicular to uDir, with its sign turned toward global Y.
            // For a slab, uDir is global X in both modes, and only sAlongXAtAll tells the modes
            // apart.
            vDir = vDir.Normalize();

            // Выравниваем vDir знаком относительно глобальной перпендикулярной оси axGY
            if (vDir.DotProduct(axGY) < 0)
                vDir = vDir.Negate();
        }
        else // === ВЕРТИКАЛЬНАЯ ГРАНЬ (VWall/Column) ===
        {
            // ЛОГИКА:
            // - Режим "X":   uDir = ГЛОБАЛЬНАЯ X
            // - Режим "Y":   uDir = ГЛОБАЛЬНАЯ Y
            // - vDir = нормаль × uDir (в плоскости стены)

            // 1) uDir берём как ГЛОБАЛЬНУЮ ось по режиму
            XYZ uGlobal = (key.Direction == "X")
                ? (axes?.X ?? XYZ.BasisX)
                : (axes?.Y ?? XYZ.BasisY);

            // Проецируем в плоскость армирования стены
            uDir = ProjectVectorOnPlane(uGlobal, plane);
            // On a vertical host, uDir follows the mode's global axis projected into the wall
            // plane. If that axis is normal to the wall, the plane's X axis is used instead, or
            // global X.
            if (uDir.GetLength() < 1e-9)
            {
                uDir = (plane.XVec.GetLength() > 1e-9) ? plane.XVec : XYZ.BasisX;
            }
            uDir = uDir.Normalize();

            // 2) vDir — вторая ось в плоскости стены
            vDir = normalPl.CrossProduct(uDir);
            if (vDir.GetLength() < 1e-9)
                vDir = (plane.YVec.GetLength() > 1e-9) ? plane.YVec : XYZ.BasisY;
            vDir = vDir.Normalize();

            // On vertical hosts the bar length is therefore always measured along uDir, whatever
            // the mode.
            sAlongXAtAll = true;
        } ////---------------------



        // ================== 2. BBox по ВСЕМ ДС патча ==================
        double minU = double.PositiveInfinity;
        double maxU = double.NegativeInfinity;
        double minV = double.PositiveInfinity;
        double maxV = double.NegativeInfinity;

        // Collects the extent of all members in plane coordinates, measured from plane.Origin
        // along uDir and vDir. Members with neither vertices nor a bounding box are skipped.
        foreach (var d in patch.Members)
        {
            List<XYZ> ptsDs = d.DS != null
                ? DsHelpers.GetDsVertices(d.DS, 1.0)
                : null;

            if (ptsDs == null || ptsDs.Count == 0)
            {
                if (d.Bbox == null) continue;
                ptsDs = BboxCorners(d.Bbox).ToList();
            }

            foreach (var pp in ptsDs)
            {
                var vP = pp - plane.Origin;      // важно: через plane.Origin

                double uv = vP.DotProduct(uDir);
                double vv = vP.DotProduct(vDir);

                if (uv < minU) minU = uv;
                if (uv > maxU) maxU = uv;
                if (vv < minV) minV = vv;
                if (vv > maxV) maxV = vv;
            }
        }

        // Infinite bounds mean no member contributed a point, so no line can be built.
        if (double.IsInfinity(minU) || double.IsInfinity(minV))
            return null;

        // База куба до округления
        double L_raw_v = sAlongXAtAll ? (maxU - minU) : (maxV - minV);

        // ================== 3. «Доплытие» для patch-куба ==================
        // площадь доп. арматуры при фоновом шаге, см²/м
        double addAreaCm2Pm = Math.PI * d_sel_mm * d_sel_mm / 4.0 * (1000.0 / s_mm) / 100.0;

        // These extensions lengthen the bar run beyond the patch's own extent, so every member
        // gets its full anchorage on both sides.
        double s_bg_near = 0.0;   // выход за начало куба
        double s_bg_far = 0.0;    // выход за конец куба

        foreach (var d in patch.Members)
        {
            // уровень загрузки ДС
            double level;
            // The level comes from perDsUtil when supplied. Otherwise it is the member's AS over
            // the sum of the added bars' area and the background area.
            if (perDsUtil != null && perDsUtil.TryGetValue(d.Id, out var util))
            {
                level = Math.Max(0.0, util);
            }
            else
            {
                double asByKey = GetAsForDsByKey(key, d);
                double aBg = ReinforcementMath.BackgroundThresholdCm2PerM(vm.BackgroundDiameterMm, vm.BackgroundSpacingMm);
                double asSel = Math.Max(0.0, asByKey);
                level = addAreaCm2Pm > 1e-9 ? asSel / (addAreaCm2Pm + aBg) : 0.0;
            }

            // Anchorage is the base value times the level, raised to the minimum for d_sel_mm.
            double anchEff_ft = UnitUtils.ConvertToInternalUnits(
                EnforceMinAnchMm(d_sel_mm, anchBaseMm * level),
                UnitTypeId.Millimeters);

            var pts = d.DS != null
                ? DsHelpers.GetDsVertices(d.DS, 1.0)
                : null;

            if (pts == null || pts.Count == 0)
            {
                if (d.Bbox == null) continue;
                pts = BboxCorners(d.Bbox).ToList();
            }

            double localMinU = double.PositiveInfinity;
            double localMaxU = double.NegativeInfinity;
            double localMinV = double.PositiveInfinity;
            double localMaxV = double.NegativeInfinity;

            foreach (var pp in pts)
            {
                var vP = pp - plane.Origin;
                double uu = vP.DotProduct(uDir);
                double vv = vP.DotProduct(vDir);
                if (uu < localMinU) localMinU = uu;
                if (uu > localMaxU) localMaxU = uu;
                if (vv < localMinV) localMinV = vv;
                if (vv > localMaxV) localMaxV = vv;
            }

            // Each end must stick out by the anchorage minus the member's distance from that end
            // of the patch. For example, anchorage 0.8 ft and a member starting 0.3 ft inside the
            // patch need 0.5 ft beyond the start. The largest requirement over all members is
            // kept, and it never goes below 0.
            if (sAlongXAtAll)
            {
                double req_near = anchEff_ft - Math.Max(0.0, localMinU - minU);
                double req_far = anchEff_ft - Math.Max(0.0, maxU - localMaxU);

                if (req_near > s_bg_near) s_bg_near = Math.Max(0.0, req_near);
                if (req_far > s_bg_far) s_bg_far = Math.Max(0.0, req_far);
            }
            else
            {
                double req_near = anchEff_ft - Math.Max(0.0, localMinV - minV);
                double req_far = anchEff_ft - Math.Max(0.0, maxV - localMaxV);

                if (req_near > s_bg_near) s_bg_near = Math.Max(0.0, req_near);
                if (req_far > s_bg_far) s_bg_far = Math.Max(0.0, req_far);
            }
        }

        // The raw length is the patch extent plus both extensions, rounded through the
        // PreferredLengthsCsv list. Half the difference between rounded and raw length,
        // center_shift, is taken off the start so the bar run stays centred on the raw span.
        double barLenRaw = L_raw_v + s_bg_near + s_bg_far;

        // ================== 4. Округляем длину по списку из PreferredLengthsCsv ==================
        barLenFt = ExistingPrUtils.RoundUpToPreferredFt(barLenRaw, vm?.PreferredLengthsCsv);

        // Центрирование по округлённой длине
        double center_shift = 0.5 * (barLenFt - barLenRaw);

        // ================== 5. Поперечный размер куба кратно шагу ==================
        double L_cross = sAlongXAtAll ? (maxV - minV) : (maxU - minU);
        // The width across the bars is a whole number of spacings plus one bar diameter. For a 2.0
        // ft span, d 0.04 ft and spacing 0.656 ft (200 mm), that is ⌈1.96/0.656⌉ = 3 cells, so the
        // width is ≈2.008 ft. Spans narrower than one bar give 0 cells.
        int cells = (int)Math.Ceiling((L_cross - d_sel_ft) / s_ft);
        if (cells < 0) cells = 0;

        double diamFt = cells * s_ft + d_sel_ft;
        double b = 0.5 * diamFt;

        double startU, startV, endU, endV;

        // The trajectory is a segment at the shifted near end along the bar axis, centred on the
        // patch's cross extent with half-width b.
        if (sAlongXAtAll)
        {
            // траектория поперёк стержней (по vDir) в начале куба по uDir
            startU = minU - s_bg_near - center_shift;
            double vCenter = 0.5 * (minV + maxV);
            startV = vCenter - b;
            endU = startU;
            endV = vCenter + b;
        }
        else
        {
            // траектория поперёк стержней (по uDir) в начале куба по vDir
            double vStart = minV - s_bg_near - center_shift;
            double uCenter = 0.5 * (minU + maxU);
            startU = uCenter - b;
            startV = vStart;
            endU = uCenter + b;
            endV = vStart;
        } ////-------------------------


        // ================== 6. Аддоффсет: шаг вперёд по нормали ==================
        double hasAddlOffsetFt = UnitUtils.ConvertToInternalUnits(host.ThicknessMm, UnitTypeId.Millimeters);

        // isBottom is true when Level contains "Верх". It chooses the top cover in the offsets
        // below and the positive normal side for the line.
        bool isBottom = key.Level?.Contains("Верх") ?? false;

        // Without a vm, both covers default to 25 mm.
        double desiredTopCoverFt = UnitUtils.ConvertToInternalUnits(vm?.CoverTopMm ?? 25, UnitTypeId.Millimeters);
        double desiredBottomCoverFt = UnitUtils.ConvertToInternalUnits(vm?.CoverBottomMm ?? 25, UnitTypeId.Millimeters);

        if (host.Kind == HostKind.Slab)
        {
            // Mesh order from the UI: the X/Y mode and this order together decide whether the
            // extra bar diameter is also subtracted, so the added bars sit beside the matching
            // background layer.
            bool meshFirstAlongX = ((vm?.FirstMesh ?? "По X") == "По X");
            bool meshThirdAlongX = ((vm?.ThirdMesh ?? "По X") == "По X");

            // For a key whose level does not contain "Верх", the offset is thickness − bottom
            // cover − background diameter, and some combinations subtract d_sel too. Example: a
            // 200 mm slab, cover 25 and background 10 give 165 mm in X mode with the first mesh
            // along X, or 153 mm with d_sel 12 in Y mode.
            if (!isBottom)
            {
                addlOffsetFt = (sAlongXAtAll ? (hasAddlOffsetFt - desiredBottomCoverFt - d_bg_ft)
                                             : (hasAddlOffsetFt - desiredBottomCoverFt - d_bg_ft - d_sel_ft));
                if (!meshFirstAlongX)
                    addlOffsetFt = sAlongXAtAll ? (hasAddlOffsetFt - desiredBottomCoverFt - d_bg_ft - d_sel_ft)
                                              : (hasAddlOffsetFt - desiredBottomCoverFt - d_bg_ft);
            }
            else
            {
                addlOffsetFt = (sAlongXAtAll ? (desiredTopCoverFt + d_bg_ft)
                                             : (desiredTopCoverFt + d_bg_ft - d_sel_ft));
                if (!meshThirdAlongX)
                    addlOffsetFt = sAlongXAtAll ? (desiredTopCoverFt + d_bg_ft - d_sel_ft)
                                              : (desiredTopCoverFt + d_bg_ft);
            }
        }
        else
        {
            // On non-slab hosts the offset is just the matching cover.
            addlOffsetFt = isBottom ? desiredTopCoverFt : desiredBottomCoverFt;
        }

        // The line is placed half the thickness minus the cover away from the plane origin along
        // the normal. For 200 mm and cover 25, that is +75 mm when isBottom is set and −75 mm
        // otherwise.
        double pathRequestedRebarOffset = isBottom
            ? (0.5 * hasAddlOffsetFt - desiredTopCoverFt)
            : -(0.5 * hasAddlOffsetFt - desiredBottomCoverFt);

        // ================== 7. Собираем концы из локальных координат (uDir, vDir) ==================
        var pLocalUS = ToXYZ(plane.Origin, uDir, vDir, startU, startV, pathRequestedRebarOffset, normalPl);
        var pLocalUA = ToXYZ(plane.Origin, uDir, vDir, endU, endV, pathRequestedRebarOffset, normalPl);

        // Ориентация старта/конца по правилу sAlong
        if (sAlongXAtAll)
        {
            // The endpoints are ordered so the line runs toward +vDir (or +uDir), which keeps the
            // flip sign below consistent.
            if ((pLocalUA - pLocalUS).DotProduct(vDir) < 0)
            {
                var tmp = pLocalUS; pLocalUS = pLocalUA; pLocalUA = tmp;
            }
        }
        else
        {
            if ((pLocalUA - pLocalUS).DotProduct(uDir) < 0)
            {
                var tmp = pLocalUS; pLocalUS = pLocalUA; pLocalUA = tmp;
            }
        }

        var line = Line.CreateBound(pLocalUS, pLocalUA);

        // ================== 8. barsDir и flip ==================
        var barsDir = (pLocalUA - pLocalUS).Normalize();

        XYZ barsDir1;
        // barsDir1 is the in-plane direction perpendicular to the trajectory. The order of the
        // cross product differs between slabs and vertical hosts.
        if (host.Kind == HostKind.Slab)
            barsDir1 = barsDir.CrossProduct(plane.Normal).Normalize();
        else
            barsDir1 = plane.Normal.CrossProduct(barsDir).Normalize();

        XYZ primaryForSign = sAlongXAtAll ? uDir : vDir;
        // flip is set when that perpendicular points against the bar-length axis. On a vertical
        // host, barsDir is n × uDir, so barsDir1 works out to −uDir and flip is set.
        flip = (barsDir1.DotProduct(primaryForSign) < 0);

        return line;
    }




    /// <summary>
    /// Anchorage is at least 15·d, and at least 200 mm for d of 6, 8, 10 or 12. For d 12, 180 is
    /// raised to 200. For d 16 and a requested 150, the result is 240.
    /// </summary>
    private static double EnforceMinAnchMm(int d_mm, double anch_mm)
    {
        double t15 = 15.0 * d_mm;
        double cap200 = (d_mm == 6 || d_mm == 8 || d_mm == 10 || d_mm == 12) ? 200.0 : 0.0;
        double lower = Math.Max(t15, cap200);
        return Math.Max(anch_mm, lower);
    }



    /// <summary>
    /// Same mapping as SelectAsByKey, but a null Direction counts as X and a null Level counts as a
    /// non-"Верх" level.
    /// </summary>
    private static double GetAsForDsByKey(PatchKey key, DsInfo d)
    {
        var dir = key.Direction ?? "X";
        var lvl = key.Level ?? "Низ";

        if (dir == "X")
        {
            if (!lvl.Contains("Верх")) return d.AS1_Full; // НИЗ X
            return d.AS2_Full;                        // ВЕРХ X
        }
        else
        {
            if (!lvl.Contains("Верх")) return d.AS3_Full; // НИЗ Y
            return d.AS4_Full;                        // ВЕРХ Y
        }
    }

    /// <summary>
    /// The label reads back through SelectAsByKeyOrVm. A level containing "Верх" with direction Y
    /// gives "верх Y доп". Any direction other than "Y" is labelled X.
    /// </summary>
    internal static string GetPartitionName(PatchKey key)
    {
        string levelStr = key.Level?.Contains("Верх") == true ? "верх" : "низ";
        string dirStr = key.Direction == "Y" ? "Y" : "X";
        return levelStr + " " + dirStr + " доп";
    }



    /// <summary>
    /// Plane.Normal is a unit vector in the Revit API, so removing the normal component leaves the
    /// in-plane part. The result can be zero-length when v is parallel to the normal.
    /// </summary>
    private static XYZ ProjectVectorOnPlane(XYZ v, Plane pl)
    {
        double len = v.DotProduct(pl.Normal);
        return v - pl.Normal.Multiply(len);
    }





    /// Выбирает Autodesk.Revit.DB.Structure.RebarBarType по диаметру (мм):
    /// 1) при нескольких кандидатах с тем же номиналом — приоритет имени ∅N
    /// 2) затем приоритет A500
    /// 3) фоллбэк — первый не меньший по диаметру, иначе самый большой
    public static ElementId PickRebarBarTypeByMmSmart(Document doc, int diaMm)
    {
        // Holds every bar type with a readable positive diameter, sorted by diameter ascending.
        // When none qualifies, InvalidElementId is returned.
        var all = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .Select(t => new { t, mm = GetRebarTypeDiaMmCompat(t) })
            .Where(x => x.mm > 0.0)
            .OrderBy(x => x.mm)
            .ToList();

        if (all.Count == 0) return ElementId.InvalidElementId;

        // 1) кандидаты по заданному диаметру
        var exact = all.Where(x => Math.Abs(x.mm - diaMm) <= 0.25).ToList();

        // 1a) ∅N приоритетнее
        var byNameNExact = exact.Select(x => x.t).FirstOrDefault(t => NameHasN(t.Name, diaMm));
        // Among types within ±0.25 mm of the requested diameter, the first whose whole name is a
        // diameter sign plus that number is preferred, then the first whose name contains A500.
        if (byNameNExact != null) return byNameNExact.Id;

        // 1b) A500 приоритетнее
        var byNameA500Exact = exact.Select(x => x.t).FirstOrDefault(t => NameHasA500(t.Name));
        if (byNameA500Exact != null) return byNameA500Exact.Id;

        // 2) фоллбэк — ближайший не меньший по диаметру
        var pick = all.FirstOrDefault(x => x.mm >= diaMm - 0.25) ?? all.Last();
        // Otherwise the smallest type not below diaMm − 0.25 is taken, or the largest type when
        // all are smaller.
        return pick.t.Id;
    }


    /// Максимальный требуемый AS (см²/м) по патчу (в направлении и периоду патча)
    private static double GetPatchMaxAS(DsPatch p)
    {
        // Returns the largest AS in the patch for its direction and level; it returns 0 for an
        // empty patch or when all values are ≤ 0.
        var dir = p.Key.Direction ?? "X";
        var lvl = p.Key.Level ?? "Низ";
        double best = 0.0;

        foreach (var d in p.Members)
        {
            // Any case the first three tests miss gives AS4_Full, including an X key whose level
            // contains neither "Низ" nor "Верх".
            double v = (dir == "X" && lvl.Contains("Низ")) ? d.AS1_Full :
                       (dir == "X" && lvl.Contains("Верх")) ? d.AS2_Full :
                       (dir == "Y" && lvl.Contains("Низ")) ? d.AS3_Full : d.AS4_Full;
            if (v > best) best = v;
        }
        return best;
    }



    // парсинг CSV-списка целых из UI (отсортированный)
    internal static List<int> ParseCsvIntList(string csv)
    {
        // Same parsing as ParseCsvIntListSafe: comma or semicolon separators, non-integers
        // skipped, sorted ascending.
        var res = new List<int>();
        if (string.IsNullOrWhiteSpace(csv)) return res;
        foreach (var p in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), out var v)) res.Add(v);
        res.Sort();
        return res;
    }

    /// <summary>
    /// Returns the first listed value not below valueMm (within 1e-6). Above the largest value, the
    /// largest is returned, even though it is smaller. An empty list gives the ceiling of valueMm.
    /// </summary>
    internal static int RoundUpToList(double valueMm, List<int> sortedListMm)
    {
        if (sortedListMm == null || sortedListMm.Count == 0) return (int)Math.Ceiling(valueMm);
        foreach (var v in sortedListMm)
            if (valueMm <= v + 1e-6) return v;
        return sortedListMm.Last();
    }

    // найден ближайший КЛАСС диаметра: если точное совпадение есть — его индекс,
    // иначе — индекс ближайшего большего (или последний)
    private static int IndexInListOrNearestUp(int targetMm, List<int> sortedListMm)
    {
        // Returns the index of the first value ≥ targetMm, or the last index; an empty list gives
        // −1.
        for (int i = 0; i < sortedListMm.Count; i++)
            if (sortedListMm[i] >= targetMm) return i;
        return sortedListMm.Count - 1;
    }

    /// Все 8 вершин BBox в MODEL COORDS (без трансформаций)
    private static IEnumerable<XYZ> BboxCorners(BoundingBoxXYZ bb)
    {
        // Corners are built from Min and Max as stored; the box's Transform is not applied.
        yield return new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z);
        yield return new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z);
        yield return new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z);
        yield return new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z);
        yield return new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z);
        yield return new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z);
        yield return new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z);
        yield return new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z);
    }

    /// Проекция точки на U/V плоскости (координаты внутри плоскости хоста)
    private static UV ProjectUV(XYZ origin, XYZ uDir, XYZ vDir, XYZ p)
    {
        // Inverse of the in-plane part of ToXYZ, valid when uDir and vDir are orthonormal.
        var v = p - origin;
        return new UV(v.DotProduct(uDir), v.DotProduct(vDir));
    }

    /// Обратное преобразование в мировые: origin + uDir*u + vDir*v + normalDir*nOffset
    private static XYZ ToXYZ(XYZ origin, XYZ uDir, XYZ vDir, double u, double v, double nOffset, XYZ nDir)
    {
        // Builds a world point from plane coordinates plus a normal offset, as used for both
        // trajectory endpoints.
        return origin + uDir.Multiply(u) + vDir.Multiply(v) + nDir.Multiply(nOffset);
    }

    /// Быстрая проверка конечности координаты
    private static bool IsFinite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

    /// <summary>
    /// Must be called before CollectExistingPrInfosOnActiveView for the UI diameter and anchorage
    /// lists to apply.
    /// </summary>
    public static void SetVm(UiState vm) => vmRef = vm;

    /// <summary>
    /// Snapshot of one existing path reinforcement element, in the frame used by the coverage
    /// tests.
    /// </summary>
    internal class LocalPrInfo
    {
        public ElementId Id;        // id существующей ЗС
        public Line Traj;      // её траектория (ось)
        public XYZ Origin;     // середина траектории
        public XYZ Tangent;    // вдоль траектории
        public XYZ Normal;     // нормаль хоста
        /// <summary>
        /// Measured from Origin, positions along BarsDir are compared with BarLenFt, and positions
        /// along Tangent are compared with TrajHalf.
        /// </summary>
        public XYZ BarsDir;    // ось стержней = Tangent × Normal
        public double TrajHalf;  // половина длины траектории (в футах)
        /// <summary>
        /// Coverage tests treat this as the full bar length L.
        /// </summary>
        public double BarLenFt;  // длина стержня (футы, как в расчёте)

        // геометрия и класс диаметра
        public int D_mm;        // текущий класс ∅ в мм
        public int S_mm;        // шаг в мм (округлённый)
        /// <summary>
        /// Taken from the UI lists by D_mm, not from the element itself.
        /// </summary>
        public int AnchBaseMm;  // CSV-базовая анкеровка в мм
        /// <summary>
        /// Partition label; SelectAsByKeyOrVm uses it to choose which AS applies.
        /// </summary>
        public string Partition;
    }



    /// <summary>
    /// True only when the whole trimmed name is a diameter sign, optional spaces and digits equal
    /// to d; "Ø12" matches 12, "Ø12 A500" does not.
    /// </summary>
    private static bool NameHasN(string name, int d)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var m = Regex.Match(name.Trim(), @"^[\u00D8\u00F8\u2300]\s*(\d{1,3})\s*$"); // Ø / ø / ⌀
        return m.Success && int.TryParse(m.Groups[1].Value, out var dn) && dn == d;
    }

    private static bool NameHasA500(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var u = name.ToUpperInvariant();
        // Checks both the Latin and Cyrillic first letter, after upper-casing.
        return u.Contains("A500") || u.Contains("А500"); // с/без кириллицы
    }
}
