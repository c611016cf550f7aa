/*
 * Runs a Revit command that first checks plugin access and shows a settings dialog. It then builds
 * formwork section views for the selected walls, structural columns and beam-like framing. It can
 * also gather each element's views onto one new sheet and add filtered schedules to that sheet.
 * Execute drives the whole run: it takes the current selection or asks the user to pick, finds a
 * section view type, opens one transaction and sends each element to the wall, column or beam view
 * helpers. Sheet numbers handed out during the run are shared across elements through one set.
 * Sheet and schedule names come from templates whose <Parameter> placeholders are filled from the
 * element.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Interop;

namespace CreateSections
{
    /// <summary>
    /// Manual transaction mode means Execute must open and commit its own transaction before it
    /// changes the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateSectionsCommand : IExternalCommand
    {
        const double mm = 1.0 / 304.8;

        /// <summary>
        /// A null template counts as enabled, so a view kind is skipped only when a template object
        /// exists and its Enabled flag is false.
        /// </summary>
        private static bool TemplateEnabled(TemplateWithOffsets tpl) => tpl?.Enabled ?? true;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            string pluginTitle = PluginVersionInfo.FormatWindowTitle("Create Sections", typeof(CreateSectionsCommand).Assembly);
            // If access is refused, the error goes both to Revit's message out-parameter and to a
            // dialog titled with the plugin name, and the model is left untouched.
            if (!QuaviBexRuntime.TryRequirePluginAccess(typeof(CreateSectionsCommand).Assembly, "create-sections", out _, out var accessError))
            {
                message = accessError;
                TaskDialog.Show(pluginTitle, accessError);
                return Result.Cancelled;
            }

            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            var dlg = new CreateSectionsWindow(doc);
            // Making Revit's main window the owner keeps the WPF dialog modal above Revit instead
            // of letting it float as a separate top-level window.
            new WindowInteropHelper(dlg).Owner = data.Application.MainWindowHandle;
            // ShowDialog returns bool?, so closing the window (null) cancels just as pressing
            // Cancel (false) does.
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            var res = dlg.Result;

            // Выбор элементов
            var selIds = uidoc.Selection.GetElementIds();
            // A non-empty preselection is used as it stands, without the category filter; elements
            // that match none of the branches in the loop are skipped.
            if (selIds == null || selIds.Count == 0)
            {
                try
                {
                    var refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        new CatFilterWallsColumnsBeams(),
                        "Выберите стены/колонны/балки");
                    // If the user finishes picking without choosing anything, selIds is left
                    // empty, and the next check turns that into a cancel with a message.
                    selIds = new HashSet<ElementId>(refs.Select(r => r.ElementId));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }

            if (selIds == null || selIds.Count == 0)
            {
                message = "Не выбрано ни одного подходящего элемента.";
                return Result.Cancelled;
            }

            // ViewFamily.Section
            ElementId typeId = GetViewFamilyTypeId(doc, ViewFamily.Section);
            // No view can be created without a section view type, so the command fails before any
            // transaction is opened.
            if (typeId == ElementId.InvalidElementId)
            {
                message = "В проекте не найден ViewFamilyType для ViewFamily.Section.";
                return Result.Failed;
            }

            // Counts every view and schedule added, although the final dialog labels the total as
            // views.
            int created = 0;
            // Holds each sheet number handed out in this run, compared ignoring case, so "a1" and
            // "A1" count as one; the set is passed back to the number lookup for every later
            // sheet.
            var usedSheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // All elements are processed in one transaction; if anything throws before Commit,
            // disposing the still-started transaction rolls back every view, sheet and schedule
            // from this run.
            using (Transaction t = new Transaction(doc, "Create sections by elements"))
            {
                t.Start();

                foreach (ElementId id in selIds)
                {
                    // GetElement yields null for an id that resolves to nothing; a null fails
                    // every type test below, so that id is skipped.
                    Element e = doc.GetElement(id);

                    if (e is Wall w)
                    {
                        // In views-only mode no sheets or schedules are made; the helper receives
                        // all three templates and the "F" tag, and returns the number of views it
                        // added.
                        if (!res.CreateSheets)
                        {
                            // режим "только виды"
                            if (res.Common.DoFormwork)
                                created += WallViews.CreateWallSet(doc, typeId, w, new TripleTemplates
                                {
                                    Along = res.Common.FW.Along,
                                    Across = res.Common.FW.Across,
                                    Plan = res.Common.FW.Plan
                                }, "F");
                        }
                        else
                        {
                            // =============================
                            // помещаем ВСЕ виды на ОДИН лист: 420×297 мм, поля 5 мм
                            // =============================
                            ViewSheet? createdSheet = null;

                            // --- опалубка в один лист (если включено)
                            if (res.Common.DoFormwork)
                            {
                                // Only views that were actually created are collected; when a
                                // helper returns null, that view is left off the sheet and out of
                                // the count.
                                var sheetViews = new List<View>();

                                if (TemplateEnabled(res.Common.FW.Along))
                                {
                                    var v1 = WallViews.CreateWallAlong(
                                        doc, typeId, w,
                                        $"W{w.Id.ValueToLong()}_F_Вдоль",
                                        res.Common.FW.Along);
                                    // The view template is applied after the view exists; the ?.
                                    // operator passes a null id when no template object is set.
                                    if (v1 != null) { sheetViews.Add(v1); Utilits.TryApplyTemplate(v1, res.Common.FW.Along?.TemplateId); }
                                }

                                if (TemplateEnabled(res.Common.FW.Across))
                                {
                                    var v2 = WallViews.CreateWallAcross(
                                        doc, typeId, w,
                                        $"W{w.Id.ValueToLong()}_F_Поперек",
                                        res.Common.FW.Across, extraInsideMm: 0.0);
                                    if (v2 != null) { sheetViews.Add(v2); Utilits.TryApplyTemplate(v2, res.Common.FW.Across?.TemplateId); }
                                }

                                if (TemplateEnabled(res.Common.FW.Plan))
                                {
                                    var v3 = WallViews.CreateWallPlan(
                                        doc, typeId, w,
                                        $"W{w.Id.ValueToLong()}_F_Горизонт",
                                        res.Common.FW.Plan,
                                        totalZDepthMm: 50.0);
                                    if (v3 != null) { sheetViews.Add(v3); Utilits.TryApplyTemplate(v3, res.Common.FW.Plan?.TemplateId); }
                                }

                                // Regenerates the document so the newly created views are up to
                                // date before the sheet helper places them.
                                doc.Regenerate();
                                // If an earlier element in this run already received a number,
                                // that number is in usedSheetNumbers by the time this lookup runs.
                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(doc, usedSheetNumbers);
                                usedSheetNumbers.Add(sheetNumber);
                                // Walls use the aligned layout on an explicit 420 × 297 mm area
                                // with 5 mm margins and 5 mm gaps between views; columns and beams
                                // use the plain helper without sizes.
                                createdSheet = Utilits.CreateSheetWithViewsAligned(
                                    doc,
                                    res.TitleblockTypeId,
                                    sheetViews,
                                    sheetNumber: sheetNumber,
                                    sheetName: BuildSheetName(w, res.SheetNameTemplate, $"Стена {w.Id.ValueToLong()} — Разрезы"),
                                    sheetWidthMm: 420.0,
                                    sheetHeightMm: 297.0,
                                    marginMm: 5.0,
                                    alignGapMm: 5.0);
                                // Sheet parameters from the dialog are written as soon as the
                                // sheet exists, before any schedule is placed on it.
                                Utilits.ApplySheetParameters(createdSheet, res.SheetParameters);
                                created += sheetViews.Count;
                            }

                            // --- спецификации в тот же лист справа сверху
                            if (res.CreateSchedules && createdSheet != null)
                            {
                                // This runs only when a sheet was created, so with formwork off,
                                // or in views-only mode, no schedules are made even if
                                // CreateSchedules is set.
                                var schedules = MakeSchedulesForElement(doc, w, res.ScheduleRules, res.ScheduleParameters);
                                // Regenerates so the duplicated and renamed schedules are current
                                // before they are positioned from the sheet's top-right corner.
                                doc.Regenerate();
                                Utilits.PlaceSchedulesOnSheetAnchoredTopRight(doc, createdSheet, schedules, marginMm: 5.0);
                                created += schedules.Count;
                            }
                        }
                    }
                    else if (e is FamilyInstance fi && fi.StructuralType == StructuralType.Column)
                    {
                        // The column branch follows the wall branch, but here the Along, Across
                        // and Plan templates drive a side view, a cross-section and a top plan.
                        if (!res.CreateSheets)
                        {
                            if (res.Common.DoFormwork)
                                created += ColumnViews.CreateColumnSet(doc, typeId, fi, new TripleTemplates
                                {
                                    Along = res.Common.FW.Along,
                                    Across = res.Common.FW.Across,
                                    Plan = res.Common.FW.Plan
                                }, "F");
                        }
                        else
                        {
                            ViewSheet? createdSheet = null;

                            if (res.Common.DoFormwork)
                            {
                                var sheetViews = new List<View>();

                                if (TemplateEnabled(res.Common.FW.Along))
                                { var v1 = ColumnViews.CreateColumnSide(doc, typeId, fi, $"C{fi.Id.ValueToLong()}_F_Боковой", res.Common.FW.Along); if (v1 != null) { sheetViews.Add(v1); Utilits.TryApplyTemplate(v1, res.Common.FW.Along?.TemplateId); } }
                                if (TemplateEnabled(res.Common.FW.Across))
                                { var v2 = ColumnViews.CreateColumnPlan(doc, typeId, fi, $"C{fi.Id.ValueToLong()}_F_Сечение", res.Common.FW.Across); if (v2 != null) { sheetViews.Add(v2); Utilits.TryApplyTemplate(v2, res.Common.FW.Across?.TemplateId); } }
                                if (TemplateEnabled(res.Common.FW.Plan))
                                { var v3 = ColumnViews.CreateColumnPlanTop(doc, typeId, fi, $"C{fi.Id.ValueToLong()}_F_Горизонт", res.Common.FW.Plan); if (v3 != null) { sheetViews.Add(v3); Utilits.TryApplyTemplate(v3, res.Common.FW.Plan?.TemplateId); } }

                                doc.Regenerate();
                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(doc, usedSheetNumbers);
                                usedSheetNumbers.Add(sheetNumber);
                                createdSheet = Utilits.CreateSheetWithViews(doc, res.TitleblockTypeId, sheetViews, sheetNumber: sheetNumber, sheetName: BuildSheetName(fi, res.SheetNameTemplate, $"Колонна {fi.Id.ValueToLong()} — Разрезы"));
                                Utilits.ApplySheetParameters(createdSheet, res.SheetParameters);
                                created += sheetViews.Count;
                            }

                            if (res.CreateSchedules && createdSheet != null)
                            {
                                var schedules = MakeSchedulesForElement(doc, fi, res.ScheduleRules, res.ScheduleParameters);
                                doc.Regenerate();
                                // Column and beam schedules go through PlaceSchedulesOnSheet with
                                // no margin argument, unlike the top-right anchored placement used
                                // for walls.
                                Utilits.PlaceSchedulesOnSheet(doc, createdSheet, schedules);
                                created += schedules.Count;
                            }
                        }
                    }
                    else if (e is FamilyInstance fiBeam && (fiBeam.StructuralType == StructuralType.Beam || Utilits.IsBeamLike(fiBeam)))
                    {
                        // This branch is tested after the column branch, so an instance whose
                        // structural type is Column never reaches it; other instances enter by
                        // Beam type or by the IsBeamLike test.
                        if (!res.CreateSheets)
                        {
                            if (res.Common.DoFormwork)
                                created += BeamViews.CreateBeamSet(doc, typeId, fiBeam, new TripleTemplates
                                {
                                    Along = res.Common.FW.Along,
                                    Across = res.Common.FW.Across,
                                    Plan = res.Common.FW.Plan
                                }, "F");
                        }
                        else
                        {
                            ViewSheet? createdSheet = null;

                            if (res.Common.DoFormwork)
                            {
                                var sheetViews = new List<View>();
                                if (TemplateEnabled(res.Common.FW.Along))
                                { var v1 = BeamViews.CreateBeamAlong(doc, typeId, fiBeam, $"B{fiBeam.Id.ValueToLong()}_F_Вдоль", res.Common.FW.Along); if (v1 != null) { sheetViews.Add(v1); Utilits.TryApplyTemplate(v1, res.Common.FW.Along?.TemplateId); } }
                                if (TemplateEnabled(res.Common.FW.Across))
                                { var v2 = BeamViews.CreateBeamCut(doc, typeId, fiBeam, $"B{fiBeam.Id.ValueToLong()}_F_Сечение", res.Common.FW.Across, extraPositiveAlongView: 0.0); if (v2 != null) { sheetViews.Add(v2); Utilits.TryApplyTemplate(v2, res.Common.FW.Across?.TemplateId); } }
                                if (TemplateEnabled(res.Common.FW.Plan))
                                { var v3 = BeamViews.CreateBeamPlan(doc, typeId, fiBeam, $"B{fiBeam.Id.ValueToLong()}_F_Горизонт", res.Common.FW.Plan, backClearance: 50.0); if (v3 != null) { sheetViews.Add(v3); Utilits.TryApplyTemplate(v3, res.Common.FW.Plan?.TemplateId); } }

                                doc.Regenerate();
                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(doc, usedSheetNumbers);
                                usedSheetNumbers.Add(sheetNumber);
                                createdSheet = Utilits.CreateSheetWithViews(doc, res.TitleblockTypeId, sheetViews, sheetNumber: sheetNumber, sheetName: BuildSheetName(fiBeam, res.SheetNameTemplate, $"Балка {fiBeam.Id.ValueToLong()} — Разрезы"));
                                Utilits.ApplySheetParameters(createdSheet, res.SheetParameters);
                                created += sheetViews.Count;
                            }

                            if (res.CreateSchedules && createdSheet != null)
                            {
                                var schedules = MakeSchedulesForElement(doc, fiBeam, res.ScheduleRules, res.ScheduleParameters);
                                doc.Regenerate();
                                Utilits.PlaceSchedulesOnSheet(doc, createdSheet, schedules);
                                created += schedules.Count;
                            }
                        }
                    }
                }

                // Commit runs once, after all elements, so the whole run becomes a single undo
                // step in Revit.
                t.Commit();
            }

            TaskDialog.Show("Готово", $"Создано видов: {created}");
            return Result.Succeeded;
        }

        /// <summary>Первый тип вида для заданного семейства видов</summary>
        private static ElementId GetViewFamilyTypeId(Document doc, ViewFamily vf)
        {
            // Takes the first section ViewFamilyType in collector order rather than a particular
            // named type; if none exists, it returns InvalidElementId.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == vf)?.Id
                ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Limits interactive picking to walls, structural columns, structural beams and any family
        /// instance in the Structural Framing category.
        /// </summary>
        private class CatFilterWallsColumnsBeams : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e is Wall) return true;

                if (e is FamilyInstance fi)
                {
                    if (fi.StructuralType == StructuralType.Column) return true;
                    if (fi.StructuralType == StructuralType.Beam) return true;
                    // A null category makes the comparison false; built-in categories are matched
                    // through the long value of their id.
                    if (fi.Category?.Id.ValueToLong() == (long)BuiltInCategory.OST_StructuralFraming) return true;
                }

                return false;
            }

            /// <summary>
            /// Returning false rejects references to sub-elements, so only whole elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// For each rule that has a source schedule name and a filter field, asks the helper for a
        /// schedule whose string filter on that field is set to the value resolved from the
        /// element. Null results are dropped; the others are renamed and given the dialog's
        /// schedule parameters. Null rules yield an empty list.
        /// </summary>
        private static List<ViewSchedule> MakeSchedulesForElement(Document doc, Element element, IEnumerable<CreateSectionsWindow.ScheduleRule> rules, IEnumerable<CreateSectionsWindow.ScheduleParameterValue> scheduleParameters)
        {
            var schedules = new List<ViewSchedule>();
            if (rules is null) return schedules;

            foreach (var rule in rules)
            {
                if (rule is null) continue;
                if (string.IsNullOrWhiteSpace(rule.SourceName)) continue;
                if (string.IsNullOrWhiteSpace(rule.FilterFieldName)) continue;

                // The filter value serves as its own fallback: a value of "<Mark>" on an element
                // with no Mark parameter resolves to blank, so the literal text "<Mark>" becomes
                // the filter value.
                string filterValue = BuildStringFromTemplate(element, rule.FilterValue, rule.FilterValue);
                var vs = Utilits.DuplicateAndRetargetExistingStringFilter(
                    doc,
                    rule.SourceName,
                    rule.FilterFieldName,
                    filterValue);

                if (vs != null)
                {
                    // With a blank name template, the fallback is the schedule's current name, so
                    // the rename targets the name it already has.
                    string viewName = BuildStringFromTemplate(element, rule.ViewNameTemplate, vs.Name);
                    if (!string.IsNullOrWhiteSpace(viewName))
                        Utilits.TryRenameSafe(doc, vs, viewName);

                    Utilits.ApplyScheduleParameters(vs, scheduleParameters);
                    schedules.Add(vs);
                }
            }

            return schedules;
        }

        private static string BuildSheetName(Element element, string template, string fallback)
        {
            return BuildStringFromTemplate(element, template, fallback);
        }

        /// <summary>
        /// Replaces each &lt;Name&gt; placeholder with that parameter's text: string parameters
        /// through AsString, others through AsValueString, which formats them with display units. A
        /// missing parameter, an empty name or any lookup error gives empty text, and text outside
        /// placeholders is kept. For example, "Балка &lt;Mark&gt;" with Mark "B-3" gives "Балка
        /// B-3".
        /// </summary>
        private static string BuildStringFromTemplate(Element element, string template, string fallback = "")
        {
            if (element == null)
                return fallback;

            if (string.IsNullOrWhiteSpace(template))
                return fallback;

            // Angle brackets are not allowed inside a match, so in "<<A>>" only the inner "<A>" is
            // replaced and the outer brackets stay.
            string result = Regex.Replace(template, "<([^<>]+)>", match =>
            {
                string paramName = match.Groups[1].Value.Trim();
                if (string.IsNullOrEmpty(paramName))
                    return string.Empty;

                try
                {
                    var p = element.LookupParameter(paramName);
                    if (p == null)
                        return string.Empty;

                    return p.StorageType == StorageType.String
                        ? p.AsString() ?? string.Empty
                        : (p.AsValueString() ?? string.Empty);
                }
                catch
                {
                    return string.Empty;
                }
            });

            // A result made only of whitespace returns the fallback; for example, "<A> <B>" with
            // both parameters missing yields " ".
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }
    }
}
