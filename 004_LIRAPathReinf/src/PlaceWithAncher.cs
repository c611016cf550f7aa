using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using LIRA_PathReinf.Models;
using LIRA_PathReinf.UI;
using QuaviBex.RevitCommon;

namespace LIRA_PathReinf
{
    /// <summary>
    /// «Новый доп»: доп для DS выбранной зоны с учётом анкеровки. Существующая ЗС считается покрывающей DS
    /// только там, где она доходит до него с анкеровкой; на оставшийся недостаток ставится новая ЗС.
    /// </summary>
    internal static class PlaceWithAncher
    {
        /// <summary>
        /// Returns the number of DS analysed: those of the active view on the chosen hosts (ds_host_map.csv)
        /// whose area in the chosen zone exceeds the background.
        /// </summary>
        public static int Run(Document doc, UiState vm, View activeView, List<HostConstruct> hosts, AxisPair axes, Action<string> log)
        {
            if (doc == null || activeView == null) return 0;

            // Exactly one zone, as for «Разместить доп» and «Краска».
            if (!ExistingPrUtils.TrySelectSingleModeFromVm(vm, log, out _, out _))
                return 0;

            var list = DsHelpers.ReadDsAsParameters(doc, GeometryHelpers.CollectDsOnActiveView(doc));
            DsHelpers.HostAssignment.AssignDsToHostsFromCsv(list, hosts);
            double A_bg = ReinforcementMath.BackgroundThresholdCm2PerM(vm.BackgroundDiameterMm, vm.BackgroundSpacingMm);
            var exceeding = DsHelpers.FilterExceeding(list.Where(d => d.Host != null).ToList(),
                                                      A_bg, vm.LowX, vm.LowY, vm.TopX, vm.TopY);

            // Existing reinforcement with the anchorage of its diameter from the UI lists.
            PathReinPlacer.SetVm(vm);
            var existing = PathReinPlacer.CollectExistingPrInfosOnActiveView(doc);

            int processed = 0;
            var deficits = new Dictionary<ElementId, double>();
            var needing = new Dictionary<PatchKey, List<DsInfo>>();
            foreach (var kv in exceeding)
            {
                var kept = new List<DsInfo>();
                // Only the paths of this zone (their partition) count for it.
                var zoneExisting = existing.Where(pr => pr.Partition == PathReinPlacer.GetPartitionName(kv.Key)).ToList();
                foreach (var d in kv.Value)
                {
                    processed++;
                    // Only the bars that reach the DS with their anchorage count; their areas add up.
                    double provided = PathReinPlacer.SumPrAreaForDs(doc, d, zoneExisting, A_bg, vm);
                    double deficit = ExistingPrUtils.SelectASByVm(d, vm) - A_bg - provided;
                    if (deficit <= 1e-6) continue;

                    log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                        "DS {0}: недостаток {1:F3} см²/м (анкеруется допов: {2:F3} см²/м)",
                        d.Id.ValueToLong(), deficit, provided));
                    deficits[d.Id] = deficit;
                    kept.Add(d);
                }
                if (kept.Count > 0) needing[kv.Key] = kept;
            }

            if (needing.Count == 0)
            {
                log?.Invoke("Все DS перекрыты существующими допами с учётом анкеровки.");
                return processed;
            }

            double tol = vm.ToleranceMm > 0 ? vm.ToleranceMm : 50.0;
            var patches = DsPatchGrouping.BuildPatchesByVertices(needing, tol);
            int created = PlaceForDeficits(doc, patches, deficits, vm, axes);
            log?.Invoke($"Размещено новых допов: {created}");
            return processed;
        }

        /// <summary>
        /// One path reinforcement per patch, its diameter sized for the patch's largest deficit at the
        /// background spacing, its anchorage scaled by each DS's share of that bar's area.
        /// </summary>
        private static int PlaceForDeficits(Document doc, List<DsPatch> patches, Dictionary<ElementId, double> deficits, UiState vm, AxisPair axes)
        {
            int sMm = vm.BackgroundSpacingMm;
            double sFt = UnitUtils.ConvertToInternalUnits(sMm, UnitTypeId.Millimeters);
            double dBgFt = UnitUtils.ConvertToInternalUnits(vm.BackgroundDiameterMm, UnitTypeId.Millimeters);
            var diameters = PathReinPlacer.ParseCsvIntList(vm.AddDiametersCsv);
            int created = 0;

            using (var tx = new Transaction(doc, "LIRA PR – Новый доп"))
            {
                tx.Start();

                foreach (var p in patches)
                {
                    double dp = p.Members.Max(d => deficits[d.Id]);
                    // The same sizing as PlaceForPatches: one bar per background spacing supplies dp (cm²/m).
                    int dMm = PathReinPlacer.RoundUpToList(Math.Sqrt(dp * 100.0 * (sMm / 1000.0) * 4.0 / Math.PI), diameters);
                    double addArea = Math.PI * dMm * dMm / 4.0 * (1000.0 / Math.Max(1, sMm)) / 100.0;
                    var util = p.Members.ToDictionary(d => d.Id, d => deficits[d.Id] / addArea);

                    var line = PathReinPlacer.BuildCenterLineForPatch(
                        doc, p, sFt, UnitUtils.ConvertToInternalUnits(dMm, UnitTypeId.Millimeters), dMm, sMm,
                        PathReinPlacer.GetAnchorageForDiaFromUI(dMm), dBgFt, vm, axes,
                        out double barLenFt, out double addlOffsetFt, out bool flip, util);
                    if (line == null) continue;

                    var pr = PathReinforcement.Create(
                        doc,
                        doc.GetElement(p.Key.Host.Id),
                        new List<Curve> { line },
                        flip,
                        doc.GetDefaultElementTypeId(ElementTypeGroup.PathReinforcementType),
                        PathReinPlacer.PickRebarBarTypeByMmSmart(doc, dMm),
                        ElementId.InvalidElementId,
                        ElementId.InvalidElementId);
                    if (pr == null) continue;

                    pr.get_Parameter(BuiltInParameter.PATH_REIN_SPACING)?.Set(sFt);
                    pr.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1)?.Set(barLenFt);
                    pr.get_Parameter(BuiltInParameter.PATH_REIN_ADDL_OFFSET)?.Set(addlOffsetFt);
                    pr.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?.Set(PathReinPlacer.GetPartitionName(p.Key));
                    created++;
                }

                tx.Commit();
            }

            return created;
        }
    }
}
