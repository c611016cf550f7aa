/*
 * Runs a modal Revit dialog that collects settings for creating formwork section views (along,
 * across and plan, each with a view template and four offsets), optional sheets with a titleblock,
 * a name template and up to three text parameter values, and optional schedules driven by a list
 * of rules. The constructor reads view templates, titleblock types and writable text parameters of
 * sheets and schedules from the document into the combos, then fills in default offsets and lists
 * saved configurations. TryBuildSelection turns the controls into a UserSelection. The Create
 * button stores that selection in Result and closes with DialogResult true, while the
 * configuration buttons write the same selection to XML files in a folder under roaming AppData.
 * Choosing a configuration deserializes its file, and ApplyConfig pushes the values back into the
 * controls, falling back to the first combo entry when a stored id or name is not found.
 */
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using static CreateSections.CreateSectionsWindow;

namespace CreateSections
{
    public partial class CreateSectionsWindow : System.Windows.Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Section, detail and elevation view templates, sorted by type and name. The three
        /// template combos receive a copy of this list with a placeholder entry added at the front.
        /// </summary>
        private readonly List<TemplateItem> _templates;
        /// <summary>
        /// Folder holding one XML file per saved configuration. The file name without its extension
        /// is the name shown in ConfigCombo.
        /// </summary>
        private readonly string _configDir;
        /// <summary>
        /// Both parameter lists start with an entry whose Name is empty, so index 0 in their combos
        /// means "do not set any parameter".
        /// </summary>
        private readonly List<SheetParameterItem> _sheetParameters;
        private readonly List<ScheduleParameterItem> _scheduleParameters;
        /// <summary>
        /// Assigned only by CreateBtn_Click after validation passes. It stays null when the dialog
        /// is cancelled or closed any other way.
        /// </summary>
        public UserSelection Result { get; private set; }
        private readonly List<ConfigItem> _configs = new List<ConfigItem>();
        /// <summary>
        /// As an ObservableCollection, rules that are added or removed show up in ScheduleRulesList
        /// at once. Changes to a rule's own properties do not, because ScheduleRule raises no
        /// change notifications, which is why EditScheduleRule_Click refreshes the list.
        /// </summary>
        private readonly ObservableCollection<ScheduleRule> _scheduleRules = new ObservableCollection<ScheduleRule>();

        public CreateSectionsWindow(Document doc)
        {
            // Must run first: it creates the named controls that the rest of the constructor
            // fills.
            InitializeComponent();
            _doc = doc;
            _configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KP_tools_Data", "CreateSections");
            _templates = LoadTemplates(doc);
            _sheetParameters = LoadSheetParameters(doc);
            _scheduleParameters = LoadScheduleParameters(doc);

            // ToList makes a copy, so the placeholder is inserted without changing _templates. The
            // same list instance backs all three template combos.
            var universal = _templates.ToList();
            // The placeholder carries InvalidElementId, which ResolveView and the saved
            // configurations treat as "no template". Its Display reads the name followed by
            // "(Undefined)".
            universal.Insert(0, new TemplateItem { Id = ElementId.InvalidElementId, Name = "(без шаблона)", VType = ViewType.Undefined });
            Universal_FormworkAlong.ItemsSource = universal;
            Universal_FormworkAlong.SelectedIndex = 0;
            Universal_FormworkAcross.ItemsSource = universal;
            Universal_FormworkAcross.SelectedIndex = 0;
            Universal_FormworkPlan.ItemsSource = universal;
            Universal_FormworkPlan.SelectedIndex = 0;

            // Titleblock types are sorted by family name, then by type name. If the document has
            // none, nothing is selected, TryBuildSelection stores InvalidElementId, and Create is
            // refused whenever sheets are enabled.
            var titleblocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName)
                .ThenBy(s => s.Name)
                .ToList();
            TitleblockCombo.ItemsSource = titleblocks;
            if (titleblocks.Count > 0)
            {
                TitleblockCombo.SelectedIndex = 0;
            }

            // The three sheet combos share one list. Each starts on the empty-name entry, which
            // AddSheetParameter skips.
            SheetParam1Combo.ItemsSource = _sheetParameters;
            SheetParam2Combo.ItemsSource = _sheetParameters;
            SheetParam3Combo.ItemsSource = _sheetParameters;
            SheetParam1Combo.SelectedIndex = 0;
            SheetParam2Combo.SelectedIndex = 0;
            SheetParam3Combo.SelectedIndex = 0;

            ScheduleParam1Combo.ItemsSource = _scheduleParameters;
            ScheduleParam2Combo.ItemsSource = _scheduleParameters;
            ScheduleParam3Combo.ItemsSource = _scheduleParameters;
            ScheduleParam1Combo.SelectedIndex = 0;
            ScheduleParam2Combo.SelectedIndex = 0;
            ScheduleParam3Combo.SelectedIndex = 0;

            ScheduleRulesList.ItemsSource = _scheduleRules;

            // Defaults are written first so the offset boxes are never blank. LoadConfigs only
            // fills the configuration list and selects no entry itself, so no saved configuration
            // is applied at startup.
            SetDefaultOffsetValues();
            LoadConfigs();
        }

        /// <summary>
        /// The list is ordered by the enum name of the view type, giving the groups Detail,
        /// Elevation, Section, and then by template name inside each group.
        /// </summary>
        private static List<TemplateItem> LoadTemplates(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate && (v.ViewType == ViewType.Section || v.ViewType == ViewType.Detail || v.ViewType == ViewType.Elevation))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .Select(v => new TemplateItem { Id = v.Id, Name = v.Name, VType = v.ViewType })
                .ToList();
        }

        /// <summary>
        /// Returns null both for InvalidElementId and for an id whose element is not a View.
        /// </summary>
        private View ResolveView(Document doc, ElementId id) => id == ElementId.InvalidElementId ? null : doc.GetElement(id) as View;

        private SectionOffsetSettings ReadOffsets(TextBox top, TextBox bottom, TextBox left, TextBox right)
        {
            return new SectionOffsetSettings
            {
                Top = ReadOffset(top),
                Bottom = ReadOffset(bottom),
                Left = ReadOffset(left),
                Right = ReadOffset(right)
            };
        }

        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator by turning commas into dots
        /// before an invariant parse. For example, "450,5" becomes 450.5. A missing box, empty
        /// text, text that will not parse, or a negative value such as "-10" all give 300.
        /// </summary>
        private double ReadOffset(TextBox box)
        {
            if (box == null) return 300.0;
            string raw = (box.Text ?? string.Empty).Replace(',', '.');
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var val) && val >= 0 ? val : 300.0;
        }

        /// <summary>
        /// A null settings object is replaced by SectionOffsetSettings.CreateDefault, and null
        /// boxes are skipped. The "0.###" format keeps at most three decimals with no trailing
        /// zeros, so 300 is shown as "300" and 12.34567 as "12.346".
        /// </summary>
        private void SetOffsets(SectionOffsetSettings offsets, TextBox top, TextBox bottom, TextBox left, TextBox right)
        {
            if (offsets == null) offsets = SectionOffsetSettings.CreateDefault();
            if (top != null) top.Text = offsets.Top.ToString("0.###", CultureInfo.InvariantCulture);
            if (bottom != null) bottom.Text = offsets.Bottom.ToString("0.###", CultureInfo.InvariantCulture);
            if (left != null) left.Text = offsets.Left.ToString("0.###", CultureInfo.InvariantCulture);
            if (right != null) right.Text = offsets.Right.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enabled is true only for a checked box; a null or indeterminate checkbox counts as off.
        /// A SelectedValue that is not an ElementId, such as an empty selection, becomes
        /// InvalidElementId. Offsets are read even when the view is disabled, so they are still
        /// saved with a configuration.
        /// </summary>
        private TemplateWithOffsets BuildTemplateWithOffsets(CheckBox checkBox, ComboBox combo, TextBox top, TextBox bottom, TextBox left, TextBox right)
        {
            return new TemplateWithOffsets
            {
                Enabled = checkBox?.IsChecked == true,
                TemplateId = (combo.SelectedValue as ElementId) ?? ElementId.InvalidElementId,
                Offsets = ReadOffsets(top, bottom, left, right)
            };
        }

        /// <summary>
        /// The same default object is written into all twelve offset boxes.
        /// </summary>
        private void SetDefaultOffsetValues()
        {
            var defaults = SectionOffsetSettings.CreateDefault();
            SetOffsets(defaults, FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight);
            SetOffsets(defaults, FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight);
            SetOffsets(defaults, FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight);
        }

        /// <summary>
        /// res is always assigned, even when false is returned, but it may then be only partly
        /// filled. With validate true, the checks run in this order: formwork must be on, then at
        /// least one of the three views must be enabled, then a titleblock is required when sheets
        /// are on. The first check that fails shows a message and stops. With validate false, the
        /// method always returns true.
        /// </summary>
        private bool TryBuildSelection(out UserSelection res, bool validate)
        {
            res = new UserSelection();

            res.Common.DoFormwork = Universal_FormworkCheck.IsChecked == true;
            res.Common.FW.Along = BuildTemplateWithOffsets(FormworkAlongCheck, Universal_FormworkAlong, FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight);
            res.Common.FW.Across = BuildTemplateWithOffsets(FormworkAcrossCheck, Universal_FormworkAcross, FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight);
            res.Common.FW.Plan = BuildTemplateWithOffsets(FormworkPlanCheck, Universal_FormworkPlan, FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight);

            if (validate && !res.Common.DoFormwork)
            {
                MessageBox.Show("Отметьте создание разрезов.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // A null FW set counts as having nothing enabled.
            if (validate && res.Common.DoFormwork && !AnyTemplateEnabled(res.Common.FW))
            {
                MessageBox.Show("Выберите хотя бы один разрез для создания.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            res.CreateSheets = SheetsCheck.IsChecked == true;

            // Any SelectedValue other than an ElementId, including no selection, falls back to
            // InvalidElementId.
            if (TitleblockCombo.SelectedValue is ElementId tbId)
            {
                res.TitleblockTypeId = tbId;
            }
            else
            {
                res.TitleblockTypeId = ElementId.InvalidElementId;
            }

            res.SheetNameTemplate = SheetNameTemplate.Text;
            // Sheet parameters are collected only when sheets are enabled. With sheets off the
            // list stays empty, and a configuration saved in that state stores null parameter
            // names.
            if (res.CreateSheets)
            {
                AddSheetParameter(res.SheetParameters, SheetParam1Combo, SheetParam1Value);
                AddSheetParameter(res.SheetParameters, SheetParam2Combo, SheetParam2Value);
                AddSheetParameter(res.SheetParameters, SheetParam3Combo, SheetParam3Value);
            }

            if (validate && res.CreateSheets && res.TitleblockTypeId == ElementId.InvalidElementId)
            {
                MessageBox.Show("Выберите тип листа (рамку) для создания листов.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            res.CreateSchedules = SchedulesCheck.IsChecked == true;
            // The rule list is copied even when schedules are off. The copy is a new list but
            // holds the same rule objects as _scheduleRules.
            res.ScheduleRules = _scheduleRules.ToList();
            if (res.CreateSchedules)
            {
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam1Combo, ScheduleParam1Value);
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam2Combo, ScheduleParam2Value);
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam3Combo, ScheduleParam3Value);
            }

            return true;
        }

        /// <summary>
        /// True when at least one of Along, Across or Plan is enabled; a null argument gives false.
        /// </summary>
        private bool AnyTemplateEnabled(TripleTemplates templates)
        {
            if (templates == null) return false;
            return templates.Along.Enabled || templates.Across.Enabled || templates.Plan.Enabled;
        }

        /// <summary>
        /// Result is set before DialogResult, so a caller reading Result after ShowDialog returns
        /// true sees the validated selection. When validation fails, the dialog stays open.
        /// </summary>
        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var res, true)) return;
            Result = res;
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// Result is left untouched, so a caller still sees null after a cancel.
        /// </summary>
        private void CancelBtn_Click(object s, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>
        /// Display joins the name and view type with two spaces; for example, a section template
        /// named "A" shows as "A  (Section)".
        /// </summary>
        public class TemplateItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public ViewType VType { get; set; }
            public string Display => $"{Name}  ({VType})";
        }

        /// <summary>
        /// An empty or whitespace name shows the placeholder text. That entry stands for "no
        /// parameter" and is skipped when the selection is built.
        /// </summary>
        public class SheetParameterItem
        {
            public string Name { get; set; }
            public string Display => string.IsNullOrWhiteSpace(Name) ? "(не задавать)" : Name;
        }

        /// <summary>
        /// Name and value pair passed to the caller in UserSelection.SheetParameters; the value may
        /// be an empty string.
        /// </summary>
        public class SheetParameterValue
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        public class ScheduleParameterItem
        {
            public string Name { get; set; }
            public string Display => string.IsNullOrWhiteSpace(Name) ? "(не задавать)" : Name;
        }

        public class ScheduleParameterValue
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Serialized inside ConfigData by XmlSerializer, which needs the public settable
        /// properties. The same instances are shared by _scheduleRules, UserSelection and
        /// ConfigData.
        /// </summary>
        [Serializable]
        public class ScheduleRule
        {
            public string SourceName { get; set; }
            public string ViewNameTemplate { get; set; }
            public string FilterFieldName { get; set; }
            public string FilterValue { get; set; }
        }

        /// <summary>
        /// All three fields are created up front, so AnyTemplateEnabled and SaveConfig can read
        /// them without null checks once an instance exists.
        /// </summary>
        public class TripleTemplates
        {
            public TemplateWithOffsets Along = new TemplateWithOffsets();
            public TemplateWithOffsets Across = new TemplateWithOffsets();
            public TemplateWithOffsets Plan = new TemplateWithOffsets();
        }

        public class ElementMode
        {
            public bool DoFormwork;
            public TripleTemplates FW = new TripleTemplates();
        }

        /// <summary>
        /// The dialog's output. Each list starts empty, so a caller can iterate them without null
        /// checks.
        /// </summary>
        public class UserSelection
        {
            public ElementMode Common = new ElementMode();
            public bool CreateSheets { get; set; }
            public ElementId TitleblockTypeId { get; set; } = ElementId.InvalidElementId;
            public string SheetNameTemplate { get; set; }
            public bool CreateSchedules { get; set; }
            public List<ScheduleRule> ScheduleRules { get; set; } = new List<ScheduleRule>();
            public List<SheetParameterValue> SheetParameters { get; set; } = new List<SheetParameterValue>();
            public List<ScheduleParameterValue> ScheduleParameters { get; set; } = new List<ScheduleParameterValue>();
        }

        /// <summary>
        /// Path is the full file path and serves as ConfigCombo's SelectedValue; Name is the file
        /// name without its extension.
        /// </summary>
        private class ConfigItem
        {
            public string Name { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// A flat layout so XmlSerializer can write it. Element ids are stored as int and rebuilt
        /// by CreateElementId. The property defaults (true for the enabled flags, 300 for offsets)
        /// remain in effect when the XML has no element for that property, because the serializer
        /// only sets properties that appear in the file.
        /// </summary>
        [Serializable]
        public class ConfigData
        {
            public bool DoFormwork { get; set; }
            public bool FormworkAlongEnabled { get; set; } = true;
            public int FormworkAlong { get; set; }
            public bool FormworkAcrossEnabled { get; set; } = true;
            public int FormworkAcross { get; set; }
            public bool FormworkPlanEnabled { get; set; } = true;
            public int FormworkPlan { get; set; }
            public double FormworkAlongTop { get; set; } = 300;
            public double FormworkAlongBottom { get; set; } = 300;
            public double FormworkAlongLeft { get; set; } = 300;
            public double FormworkAlongRight { get; set; } = 300;
            public double FormworkAcrossTop { get; set; } = 300;
            public double FormworkAcrossBottom { get; set; } = 300;
            public double FormworkAcrossLeft { get; set; } = 300;
            public double FormworkAcrossRight { get; set; } = 300;
            public double FormworkPlanTop { get; set; } = 300;
            public double FormworkPlanBottom { get; set; } = 300;
            public double FormworkPlanLeft { get; set; } = 300;
            public double FormworkPlanRight { get; set; } = 300;
            public bool CreateSheets { get; set; }
            public int TitleblockTypeId { get; set; }
            public string SheetNameTemplate { get; set; }
            public string SheetParam1Name { get; set; }
            public string SheetParam1Value { get; set; }
            public string SheetParam2Name { get; set; }
            public string SheetParam2Value { get; set; }
            public string SheetParam3Name { get; set; }
            public string SheetParam3Value { get; set; }
            public bool CreateSchedules { get; set; }
            public string ScheduleParam1Name { get; set; }
            public string ScheduleParam1Value { get; set; }
            public string ScheduleParam2Name { get; set; }
            public string ScheduleParam2Value { get; set; }
            public string ScheduleParam3Name { get; set; }
            public string ScheduleParam3Value { get; set; }
            public List<ScheduleRule> ScheduleRules { get; set; } = new List<ScheduleRule>();
        }

        /// <summary>
        /// Creates the folder if it is missing, then lists only the *.xml files directly inside it.
        /// The combo receives a new list sorted by name, with Name shown and Path used as the
        /// value.
        /// </summary>
        private void LoadConfigs()
        {
            _configs.Clear();
            if (!Directory.Exists(_configDir))
            {
                Directory.CreateDirectory(_configDir);
            }

            foreach (string path in Directory.GetFiles(_configDir, "*.xml"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                _configs.Add(new ConfigItem { Name = name, Path = path });
            }

            ConfigCombo.ItemsSource = _configs.OrderBy(c => c.Name).ToList();
            ConfigCombo.DisplayMemberPath = nameof(ConfigItem.Name);
            ConfigCombo.SelectedValuePath = nameof(ConfigItem.Path);
        }

        /// <summary>
        /// Returns quietly when the selection is cleared (for example, SelectedIndex set to -1
        /// after a delete) or when the file has vanished. Any exception from opening or
        /// deserializing shows a warning. If ApplyConfig throws partway through, the controls it
        /// has already changed keep their new values.
        /// </summary>
        private void ConfigCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ConfigCombo.SelectedItem is not ConfigItem config)
            {
                return;
            }

            if (!File.Exists(config.Path)) return;

            try
            {
                var serializer = new XmlSerializer(typeof(ConfigData));
                using FileStream stream = File.OpenRead(config.Path);
                var data = (ConfigData)serializer.Deserialize(stream);
                ApplyConfig(data);
            }
            catch
            {
                MessageBox.Show($"Не удалось загрузить конфигурацию '{config.Name}'.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Overwrites every control from the stored data. A stored id or name that is no longer in
        /// the document falls back to the combo's first entry: the placeholder for templates, the
        /// first titleblock type, or the empty "do not set" parameter entry.
        /// </summary>
        private void ApplyConfig(ConfigData data)
        {
            Universal_FormworkCheck.IsChecked = data.DoFormwork;
            FormworkAlongCheck.IsChecked = data.FormworkAlongEnabled;
            // Example: a stored template id that belonged to a template since deleted from the
            // project is not among the combo items, so SetComboValue selects index 0, the
            // no-template placeholder.
            SetComboValue(Universal_FormworkAlong, CreateElementId(data.FormworkAlong));
            FormworkAcrossCheck.IsChecked = data.FormworkAcrossEnabled;
            SetComboValue(Universal_FormworkAcross, CreateElementId(data.FormworkAcross));
            FormworkPlanCheck.IsChecked = data.FormworkPlanEnabled;
            SetComboValue(Universal_FormworkPlan, CreateElementId(data.FormworkPlan));

            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkAlongTop,
                Bottom = data.FormworkAlongBottom,
                Left = data.FormworkAlongLeft,
                Right = data.FormworkAlongRight
            }, FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight);

            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkAcrossTop,
                Bottom = data.FormworkAcrossBottom,
                Left = data.FormworkAcrossLeft,
                Right = data.FormworkAcrossRight
            }, FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight);

            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkPlanTop,
                Bottom = data.FormworkPlanBottom,
                Left = data.FormworkPlanLeft,
                Right = data.FormworkPlanRight
            }, FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight);

            SheetsCheck.IsChecked = data.CreateSheets;
            SetComboValue(TitleblockCombo, CreateElementId(data.TitleblockTypeId));
            // A null template string from the file becomes empty text.
            SheetNameTemplate.Text = data.SheetNameTemplate ?? string.Empty;

            SchedulesCheck.IsChecked = data.CreateSchedules;

            SetSheetParameterCombo(SheetParam1Combo, data.SheetParam1Name);
            SetSheetParameterCombo(SheetParam2Combo, data.SheetParam2Name);
            SetSheetParameterCombo(SheetParam3Combo, data.SheetParam3Name);
            SheetParam1Value.Text = data.SheetParam1Value ?? string.Empty;
            SheetParam2Value.Text = data.SheetParam2Value ?? string.Empty;
            SheetParam3Value.Text = data.SheetParam3Value ?? string.Empty;

            SetScheduleParameterCombo(ScheduleParam1Combo, data.ScheduleParam1Name);
            SetScheduleParameterCombo(ScheduleParam2Combo, data.ScheduleParam2Name);
            SetScheduleParameterCombo(ScheduleParam3Combo, data.ScheduleParam3Name);
            ScheduleParam1Value.Text = data.ScheduleParam1Value ?? string.Empty;
            ScheduleParam2Value.Text = data.ScheduleParam2Value ?? string.Empty;
            ScheduleParam3Value.Text = data.ScheduleParam3Value ?? string.Empty;

            // Replaces all current rules with the rule objects from the file; a missing list gives
            // no rules.
            _scheduleRules.Clear();
            foreach (var rule in data.ScheduleRules ?? Enumerable.Empty<ScheduleRule>())
            {
                _scheduleRules.Add(rule);
            }
        }

        /// <summary>
        /// Assigns SelectedValue, then checks whether it stuck. When no item has a matching value,
        /// WPF leaves SelectedValue null, and the combo falls back to index 0. Equals is used to
        /// compare the selection with the requested id.
        /// </summary>
        private void SetComboValue(ComboBox combo, ElementId id)
        {
            if (combo == null) return;
            combo.SelectedValue = id;
            if (combo.SelectedValue == null || !combo.SelectedValue.Equals(id))
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A null or unknown name, or one whose selected value differs from it even ignoring case,
        /// falls back to index 0, which is the empty "do not set" entry.
        /// </summary>
        private void SetSheetParameterCombo(ComboBox combo, string name)
        {
            if (combo == null) return;
            combo.SelectedValue = name;
            if (combo.SelectedValue is not string current || !current.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same fallback as the sheet parameter combos, applied to the schedule parameter combos.
        /// </summary>
        private void SetScheduleParameterCombo(ComboBox combo, string name)
        {
            if (combo == null) return;
            combo.SelectedValue = name;
            if (combo.SelectedValue is not string current || !current.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The InputBox gives an empty string when cancelled, which is turned into null. Characters
        /// that are invalid in file names become '_' and the result is trimmed; for example, "A/B"
        /// becomes "A_B". Because only whitespace is trimmed and the input held at least one other
        /// character, the result is never empty.
        /// </summary>
        private string PromptConfigName()
        {
            string input = Microsoft.VisualBasic.Interaction.InputBox("Введите имя конфигурации", "Сохранить конфигурацию", string.Empty);
            if (string.IsNullOrWhiteSpace(input)) return null;

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                input = input.Replace(c, '_');
            }

            return input.Trim();
        }

        /// <summary>
        /// The selection is validated by the same rules as Create, so only a complete selection is
        /// saved. Saving to an existing name asks before overwriting. After saving, the list is
        /// reloaded and the new entry selected, which fires SelectionChanged and reloads the
        /// just-written values into the controls.
        /// </summary>
        private void AddConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var selection, true)) return;
            string name = PromptConfigName();
            if (string.IsNullOrWhiteSpace(name)) return;

            string path = Path.Combine(_configDir, name + ".xml");
            if (File.Exists(path))
            {
                var result = MessageBox.Show("Конфигурация с таким именем уже существует. Перезаписать?", "Конфигурации", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            SaveConfig(selection, path);
            LoadConfigs();
            SelectConfigByPath(path);
        }

        /// <summary>
        /// Validation runs before the check for a selected configuration. The selected file is
        /// overwritten without asking, and the list is not reloaded because the path stays the
        /// same.
        /// </summary>
        private void UpdateConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var selection, true)) return;
            if (ConfigCombo.SelectedItem is not ConfigItem config)
            {
                MessageBox.Show("Выберите конфигурацию для обновления.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveConfig(selection, config.Path);
            MessageBox.Show("Конфигурация обновлена.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks for confirmation, deletes the file if it still exists, reloads the list and clears
        /// the selection. The controls keep their current values. An error while deleting or
        /// re-listing shows a warning.
        /// </summary>
        private void DeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigCombo.SelectedItem is not ConfigItem config)
            {
                MessageBox.Show("Выберите конфигурацию для удаления.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"Удалить конфигурацию '{config.Name}'?", "Конфигурации", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                if (File.Exists(config.Path))
                {
                    File.Delete(config.Path);
                }

                LoadConfigs();
                ConfigCombo.SelectedIndex = -1;
            }
            catch
            {
                MessageBox.Show("Не удалось удалить конфигурацию.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Flattens the selection into ConfigData. Element ids pass through ValueToLong and are
        /// stored as int; InvalidElementId is saved as its numeric value, and CreateElementId turns
        /// that value back into InvalidElementId on load.
        /// </summary>
        private void SaveConfig(UserSelection selection, string path)
        {
            var data = new ConfigData
            {
                DoFormwork = selection.Common.DoFormwork,
                FormworkAlongEnabled = selection.Common.FW.Along.Enabled,
                FormworkAlong = (int)selection.Common.FW.Along.TemplateId.ValueToLong(),
                FormworkAcrossEnabled = selection.Common.FW.Across.Enabled,
                FormworkAcross = (int)selection.Common.FW.Across.TemplateId.ValueToLong(),
                FormworkPlanEnabled = selection.Common.FW.Plan.Enabled,
                FormworkPlan = (int)selection.Common.FW.Plan.TemplateId.ValueToLong(),
                FormworkAlongTop = selection.Common.FW.Along.Offsets.Top,
                FormworkAlongBottom = selection.Common.FW.Along.Offsets.Bottom,
                FormworkAlongLeft = selection.Common.FW.Along.Offsets.Left,
                FormworkAlongRight = selection.Common.FW.Along.Offsets.Right,
                FormworkAcrossTop = selection.Common.FW.Across.Offsets.Top,
                FormworkAcrossBottom = selection.Common.FW.Across.Offsets.Bottom,
                FormworkAcrossLeft = selection.Common.FW.Across.Offsets.Left,
                FormworkAcrossRight = selection.Common.FW.Across.Offsets.Right,
                FormworkPlanTop = selection.Common.FW.Plan.Offsets.Top,
                FormworkPlanBottom = selection.Common.FW.Plan.Offsets.Bottom,
                FormworkPlanLeft = selection.Common.FW.Plan.Offsets.Left,
                FormworkPlanRight = selection.Common.FW.Plan.Offsets.Right,
                CreateSheets = selection.CreateSheets,
                TitleblockTypeId = (int)selection.TitleblockTypeId.ValueToLong(),
                SheetNameTemplate = selection.SheetNameTemplate,
                CreateSchedules = selection.CreateSchedules,
                ScheduleRules = selection.ScheduleRules,
                SheetParam1Name = selection.SheetParameters.ElementAtOrDefault(0)?.Name,
                SheetParam1Value = selection.SheetParameters.ElementAtOrDefault(0)?.Value,
                SheetParam2Name = selection.SheetParameters.ElementAtOrDefault(1)?.Name,
                SheetParam2Value = selection.SheetParameters.ElementAtOrDefault(1)?.Value,
                SheetParam3Name = selection.SheetParameters.ElementAtOrDefault(2)?.Name,
                SheetParam3Value = selection.SheetParameters.ElementAtOrDefault(2)?.Value,
                ScheduleParam1Name = selection.ScheduleParameters.ElementAtOrDefault(0)?.Name,
                ScheduleParam1Value = selection.ScheduleParameters.ElementAtOrDefault(0)?.Value,
                ScheduleParam2Name = selection.ScheduleParameters.ElementAtOrDefault(1)?.Name,
                ScheduleParam2Value = selection.ScheduleParameters.ElementAtOrDefault(1)?.Value,
                ScheduleParam3Name = selection.ScheduleParameters.ElementAtOrDefault(2)?.Name,
                ScheduleParam3Value = selection.ScheduleParameters.ElementAtOrDefault(2)?.Value
            };

            // Recreates the folder in case it was removed after LoadConfigs. File.Create truncates
            // an existing file, so saving over a name replaces its contents.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var serializer = new XmlSerializer(typeof(ConfigData));
            using FileStream stream = File.Create(path);
            serializer.Serialize(stream, data);
        }

        private void SelectConfigByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            ConfigCombo.SelectedValue = path;
        }

        /// <summary>
        /// Gathers names from two sources: writable string parameters on existing sheets, and
        /// project parameter bindings that include the Sheets category with a text definition. The
        /// second source also covers parameters bound to sheets when the project has no sheets yet.
        /// Names are deduplicated ignoring case, and the first spelling found wins. The result is
        /// sorted by name, with the empty "do not set" entry placed first.
        /// </summary>
        private List<SheetParameterItem> LoadSheetParameters(Document doc)
        {
            var list = new List<SheetParameterItem>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };

            foreach (ViewSheet sheet in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>())
            {
                foreach (Parameter parameter in sheet.Parameters)
                {
                    string name = parameter.Definition?.Name;
                    // Only writable string parameters qualify, because the values come from
                    // free-text boxes.
                    if (string.IsNullOrWhiteSpace(name) || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                    {
                        continue;
                    }

                    if (!names.Add(name))
                    {
                        continue;
                    }

                    list.Add(new SheetParameterItem { Name = name });
                }
            }

            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (definition == null)
                {
                    continue;
                }

                // Instance and type bindings both derive from ElementBinding; any other binding
                // kind is skipped.
                if (iterator.Current is not ElementBinding binding || !BindingAppliesToSheets(binding) || !IsTextParameterDefinition(definition))
                {
                    continue;
                }

                string name = definition.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (!names.Add(name))
                {
                    continue;
                }

                list.Add(new SheetParameterItem { Name = name });
            }

            return list
                .OrderBy(p => p.Name)
                .Prepend(new SheetParameterItem { Name = string.Empty })
                .ToList();
        }

        /// <summary>
        /// Builds the schedule parameter list the same way as LoadSheetParameters, but from
        /// ViewSchedule elements and bindings that include the Schedules category.
        /// </summary>
        private List<ScheduleParameterItem> LoadScheduleParameters(Document doc)
        {
            var list = new List<ScheduleParameterItem>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };

            foreach (ViewSchedule schedule in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>())
            {
                foreach (Parameter parameter in schedule.Parameters)
                {
                    string name = parameter.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(name) || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                    {
                        continue;
                    }

                    if (!names.Add(name))
                    {
                        continue;
                    }

                    list.Add(new ScheduleParameterItem { Name = name });
                }
            }

            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (definition == null)
                {
                    continue;
                }

                if (iterator.Current is not ElementBinding binding || !BindingAppliesToSchedules(binding) || !IsTextParameterDefinition(definition))
                {
                    continue;
                }

                string name = definition.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (!names.Add(name))
                {
                    continue;
                }

                list.Add(new ScheduleParameterItem { Name = name });
            }

            return list
                .OrderBy(p => p.Name)
                .Prepend(new ScheduleParameterItem { Name = string.Empty })
                .ToList();
        }

        /// <summary>
        /// Checks each bound category's numeric id against the Sheets built-in category value,
        /// skipping null entries. A binding with no category set gives false.
        /// </summary>
        private static bool BindingAppliesToSheets(ElementBinding binding)
        {
            if (binding?.Categories == null) return false;
            foreach (Category category in binding.Categories)
            {
                if (category == null) continue;
                if (category.Id.ValueToLong() == (long)BuiltInCategory.OST_Sheets)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as BindingAppliesToSheets, applied to the Schedules built-in category.
        /// </summary>
        private static bool BindingAppliesToSchedules(ElementBinding binding)
        {
            if (binding?.Categories == null) return false;
            foreach (Category category in binding.Categories)
            {
                if (category == null) continue;
                if (category.Id.ValueToLong() == (long)BuiltInCategory.OST_Schedules)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both API members are reached through reflection, so the check works whether the
        /// Definition type exposes ParameterType, GetDataType, or both. When ParameterType is
        /// present and non-null, its enum name must equal "Text", ignoring case.
        /// </summary>
        private static bool IsTextParameterDefinition(Definition definition)
        {
            if (definition == null) return false;

            object parameterTypeObj = DefinitionParameterTypeProperty?.GetValue(definition);
            if (parameterTypeObj != null)
            {
                return string.Equals(parameterTypeObj.ToString(), "Text", StringComparison.OrdinalIgnoreCase);
            }

            // This is the fallback when ParameterType is absent or null. A definition counts as
            // text when the data type id is the text spec, "autodesk.spec:spec.string-…". When
            // neither member exists the id is empty and the check returns false.
            object dataType = DefinitionGetDataTypeMethod?.Invoke(definition, null);
            string typeId = GetDataTypeId(dataType);
            return typeId.IndexOf("spec:spec.string-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looked up once per type. Each field is null when the member does not exist, which the
        /// null-conditional calls in IsTextParameterDefinition rely on.
        /// </summary>
        private static readonly PropertyInfo DefinitionParameterTypeProperty = typeof(Definition).GetProperty("ParameterType", BindingFlags.Instance | BindingFlags.Public);
        private static readonly MethodInfo DefinitionGetDataTypeMethod = typeof(Definition).GetMethod("GetDataType", Type.EmptyTypes);

        /// <summary>
        /// Reads a public TypeId string through reflection. A null object gives an empty string; a
        /// missing or blank TypeId falls back to the object's ToString.
        /// </summary>
        private static string GetDataTypeId(object dataType)
        {
            if (dataType == null) return string.Empty;
            var typeIdProperty = dataType.GetType().GetProperty("TypeId", BindingFlags.Instance | BindingFlags.Public);
            string typeId = typeIdProperty?.GetValue(dataType) as string;
            return string.IsNullOrWhiteSpace(typeId) ? dataType.ToString() : typeId;
        }

        /// <summary>
        /// Widens the stored int to long for the ElementId constructor.
        /// </summary>
        private static ElementId CreateElementId(int value) => new ElementId((long)value);

        /// <summary>
        /// Skips a combo whose value is empty or whitespace, which covers the "do not set" entry
        /// and having nothing selected. An empty value text is kept as an empty string.
        /// </summary>
        private void AddSheetParameter(List<SheetParameterValue> target, ComboBox combo, TextBox valueBox)
        {
            if (target == null || combo == null || valueBox == null) return;
            string name = combo.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(name)) return;
            target.Add(new SheetParameterValue { Name = name, Value = valueBox.Text ?? string.Empty });
        }

        /// <summary>
        /// Same skipping rule as AddSheetParameter, applied to the schedule parameter rows.
        /// </summary>
        private void AddScheduleParameter(List<ScheduleParameterValue> target, ComboBox combo, TextBox valueBox)
        {
            if (target == null || combo == null || valueBox == null) return;
            string name = combo.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(name)) return;
            target.Add(new ScheduleParameterValue { Name = name, Value = valueBox.Text ?? string.Empty });
        }

        /// <summary>
        /// A rule is added only when the dialog returns true. It goes to the end of the list and
        /// shows up through the ObservableCollection.
        /// </summary>
        private void AddScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ScheduleRuleDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _scheduleRules.Add(new ScheduleRule
                {
                    SourceName = dialog.ScheduleName,
                    ViewNameTemplate = dialog.ViewNameTemplate,
                    FilterFieldName = dialog.FilterFieldName,
                    FilterValue = dialog.FilterValue
                });
            }
        }

        /// <summary>
        /// Each row's button carries its rule in Tag. The rule is edited in place, so it keeps its
        /// position in _scheduleRules; Items.Refresh redraws the row because the property changes
        /// raise no notifications.
        /// </summary>
        private void EditScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not ScheduleRule rule)
            {
                return;
            }

            var dialog = new ScheduleRuleDialog(rule.SourceName, rule.ViewNameTemplate, rule.FilterFieldName, rule.FilterValue) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                rule.SourceName = dialog.ScheduleName;
                rule.ViewNameTemplate = dialog.ViewNameTemplate;
                rule.FilterFieldName = dialog.FilterFieldName;
                rule.FilterValue = dialog.FilterValue;
                ScheduleRulesList.Items.Refresh();
            }
        }

        /// <summary>
        /// Removes the rule by reference, since ScheduleRule does not override Equals. Rules with
        /// identical text in other rows stay.
        /// </summary>
        private void RemoveScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not ScheduleRule rule)
            {
                return;
            }

            _scheduleRules.Remove(rule);
        }
    }
}
