/*
 * Dialog that gathers options for annotating section views. The constructor fills a checkbox list
 * of views and dropdowns of dimension, rebar tag and spot dimension types from the caller's lists,
 * selects the first item in each, then restores earlier choices from SectionViewsSettings. The
 * four toggle handlers keep the public flags and the enabled state of their inputs in step.
 * Ok_Click validates the inputs in a fixed order and copies them into the public properties, which
 * the caller reads once DialogResult is true. OnClosed writes the current UI state back to
 * settings on every close, including a cancel.
 */
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaviBex.Geometry;
using System;

namespace QuaviBex.Dimensions;

public partial class SectionViewsWindow
{
    /// <summary>
    /// Each of these accessors repeats a FindName lookup on every read and yields null if the
    /// element is absent or of another control type, so every use below null-checks it.
    /// </summary>
    private ComboBox? SetDimensionStyleDropdown => this.FindName("SetDimensionStyleComboBox") as ComboBox;
    private CheckBox? AddSetDimensionsToggle => this.FindName("AddSetDimensionsCheckBox") as CheckBox;
    private ComboBox? RebarTagDropdown => this.FindName("RebarTagComboBox") as ComboBox;
    private CheckBox? AddRebarTagsToggle => this.FindName("AddRebarTagsCheckBox") as CheckBox;
    private CheckBox? AddBreakLinesToggle => this.FindName("AddBreakLinesCheckBox") as CheckBox;
    private ComboBox? HeightMarkerTypeDropdown => this.FindName("HeightMarkerTypeComboBox") as ComboBox;
    private CheckBox? AddHeightMarkersToggle => this.FindName("AddHeightMarkersCheckBox") as CheckBox;

    /// <summary>
    /// The constructor replaces null arguments with empty lists, so these source lists are never
    /// null and the lookups in the Apply*Settings methods can enumerate them freely.
    /// </summary>
    private readonly IList<View> _views;
    private readonly IList<DimensionType> _dimensionTypes;
    private readonly IList<FamilySymbol> _rebarTagTypes;
    private readonly IList<SpotDimensionType> _spotDimensionTypes;

    /// <summary>
    /// This and the other Selected* results are only meaningful after Ok_Click has set DialogResult
    /// to true.
    /// </summary>
    public IList<View> SelectedViews { get; private set; }

    /// <summary>
    /// Filled by GetSelectedCategories, where the single Rebar checkbox expands into both Rebar and
    /// RebarInSystem.
    /// </summary>
    public ISet<LineSourceKind> SelectedCategories { get; private set; }

    public double MinLengthMm { get; private set; }
    public DimensionType SelectedDimensionType { get; private set; }

    public bool AddSetDimensions { get; private set; }
    public DimensionType? SelectedSetDimensionType { get; private set; }

    public bool AddRebarTags { get; private set; }
    /// <summary>
    /// Assigned only when AddRebarTags is on at OK time; otherwise it keeps its default.
    /// </summary>
    public FamilySymbol SelectedRebarTagType { get; private set; }
    public IList<string> RebarShapeIgnoreFilters { get; private set; }

    public bool AddBreakLines { get; private set; }
    /// <summary>
    /// Starts as the constructor's default family name and is replaced on OK by the trimmed text
    /// box value, but only when AddBreakLines is on.
    /// </summary>
    public string BreakLineFamilyName { get; private set; }

    public bool AddHeightMarkers { get; private set; }
    public SpotDimensionType? SelectedHeightMarkerType { get; private set; }

    public SectionViewsWindow(IList<View> sectionViews, IList<DimensionType> dimensionTypes, IList<FamilySymbol> rebarTagTypes, IList<SpotDimensionType> spotDimensionTypes)
    {
        InitializeComponent();

        _views = sectionViews ?? new List<View>();
        _dimensionTypes = dimensionTypes ?? new List<DimensionType>();
        _rebarTagTypes = rebarTagTypes ?? new List<FamilySymbol>();
        _spotDimensionTypes = spotDimensionTypes ?? new List<SpotDimensionType>();
        SelectedViews = new List<View>();
        SelectedCategories = new HashSet<LineSourceKind>();
        // The 30 mm default is written in invariant form and may be overwritten by LoadSettings at
        // the end of the constructor.
        MinLengthMm = 30.0;
        MinLengthTextBox.Text = MinLengthMm.ToString(CultureInfo.InvariantCulture);
        AddSetDimensions = false;
        AddRebarTags = false;
        AddBreakLines = false;
        AddHeightMarkers = false;
        RebarShapeIgnoreFilters = new List<string>();
        BreakLineFamilyName = "ADSK_Обрыв_Линия";
        if (BreakLineFamilyTextBox != null)
        {
            BreakLineFamilyTextBox.Text = BreakLineFamilyName;
        }

        // One checkbox per view, sorted by name, whose Tag carries the View itself so Ok_Click can
        // map checked boxes back to views.
        foreach (var view in _views.OrderBy(v => v.Name))
        {
            var cb = new CheckBox
            {
                Content = $"{view.Name} (Id {view.Id.ValueToLong()})",
                Tag = view,
                Margin = new Thickness(0, 2, 0, 2)
            };
            ViewsStackPanel.Children.Add(cb);
        }

        // The same dimension types feed both the main and the set-dimension dropdowns, so a saved
        // name for either is looked up in _dimensionTypes.
        foreach (var type in _dimensionTypes.OrderBy(dt => dt.Name))
        {
            DimensionStyleComboBox.Items.Add(type);
            SetDimensionStyleDropdown?.Items.Add(type);
        }

        foreach (var type in _rebarTagTypes.OrderBy(tt => tt.Name))
        {
            RebarTagDropdown?.Items.Add(type);
        }

        foreach (var type in _spotDimensionTypes.OrderBy(st => st.Name))
        {
            HeightMarkerTypeDropdown?.Items.Add(type);
        }

        // Index 0 is the alphabetically first type, and it stays the default whenever no saved
        // name matches.
        if (DimensionStyleComboBox.Items.Count > 0)
        {
            DimensionStyleComboBox.SelectedIndex = 0;
        }

        if (SetDimensionStyleDropdown != null && SetDimensionStyleDropdown.Items.Count > 0)
        {
            SetDimensionStyleDropdown.SelectedIndex = 0;
        }

        if (RebarTagDropdown != null && RebarTagDropdown.Items.Count > 0)
        {
            RebarTagDropdown.SelectedIndex = 0;
        }

        if (HeightMarkerTypeDropdown != null && HeightMarkerTypeDropdown.Items.Count > 0)
        {
            HeightMarkerTypeDropdown.SelectedIndex = 0;
        }

        // Runs last so that restored names override the index-0 defaults chosen above; the lists
        // must already be filled for that lookup to succeed.
        LoadSettings();
    }

    private IEnumerable<CheckBox> GetAllCheckBoxes()
    {
        return ViewsStackPanel.Children.OfType<CheckBox>();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in GetAllCheckBoxes())
        {
            cb.IsChecked = true;
        }
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in GetAllCheckBoxes())
        {
            cb.IsChecked = false;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Boxes whose Tag is not a View are dropped, so only view checkboxes contribute even if
        // the panel holds other checkboxes.
        SelectedViews = GetAllCheckBoxes()
            .Where(cb => cb.IsChecked == true)
            .Select(cb => cb.Tag as View)
            .Where(v => v != null)
            .Cast<View>()
            .ToList();

        // Every failed check below shows a message and returns with the dialog still open;
        // properties already assigned earlier in the method keep their new values.
        if (!SelectedViews.Any())
        {
            MessageBox.Show(this, "Не выбрано ни одного вида.",
                "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedCategories = GetSelectedCategories();
        if (!SelectedCategories.Any())
        {
            MessageBox.Show(this,
                "Не выбрана ни одна категория.",
                "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Blank input parses as 0, so an empty field is accepted and means no minimum.
        if (!TryParseMinLength(out var minLength))
        {
            MessageBox.Show(this,
                "Некорректное значение минимальной длины.",
                "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (minLength < 0)
        {
            MessageBox.Show(this,
                "Минимальная длина не может быть отрицательной.",
                "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MinLengthMm = minLength;

        var selectedType = DimensionStyleComboBox.SelectedItem as DimensionType;
        if (selectedType == null)
        {
            MessageBox.Show(this,
                "Не выбран стиль линейного размера.",
                "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedDimensionType = selectedType;

        // AddSetDimensions mirrors the checkbox only through AddSetDimensionsCheckBox_OnChecked,
        // so the dropdown is validated only when that handler has turned the flag on.
        if (AddSetDimensions)
        {
            if (SetDimensionStyleDropdown?.SelectedItem is not DimensionType setDimensionType)
            {
                MessageBox.Show(this,
                    "Не выбран стиль размера для наборов.",
                    "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedSetDimensionType = setDimensionType;
        }

        if (AddRebarTags)
        {
            if (RebarTagDropdown?.SelectedItem is not FamilySymbol rebarTag)
            {
                MessageBox.Show(this,
                    "Не выбрана марка несущей арматуры.",
                    "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedRebarTagType = rebarTag;
        }

        if (AddBreakLines)
        {
            // Trimming here means a name padded with spaces is stored without them.
            var family = BreakLineFamilyTextBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(family))
            {
                MessageBox.Show(this,
                    "Укажите имя семейства линии обрыва.",
                    "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            BreakLineFamilyName = family;
        }

        if (AddHeightMarkers)
        {
            if (HeightMarkerTypeDropdown?.SelectedItem is not SpotDimensionType markerType)
            {
                MessageBox.Show(this,
                    "Не выбран тип высотной отметки.",
                    "Оформление видов", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedHeightMarkerType = markerType;
        }

        // Parsed regardless of AddRebarTags, so the filter list is filled even when tagging is
        // off.
        RebarShapeIgnoreFilters = ParseRebarShapeIgnoreFilters();

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Settings are saved after the base close on any exit path, storing the raw UI state rather
    /// than the validated properties.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        SaveSettings();
    }

    private IEnumerable<CheckBox> GetCategoryCheckBoxes()
    {
        return CategoryStackPanel.Children.OfType<CheckBox>();
    }

    private ISet<LineSourceKind> GetSelectedCategories()
    {
        var selected = new HashSet<LineSourceKind>();
        // Unchecked boxes, and boxes whose Tag is not a non-blank string, contribute nothing.
        foreach (var cb in GetCategoryCheckBoxes().Where(c => c.IsChecked == true))
        {
            var tag = cb.Tag as string;
            if (tag == null || string.IsNullOrWhiteSpace(tag))
            {
                continue;
            }

            // Rebar категория включает оба типа
            if (tag.Equals("Rebar", StringComparison.OrdinalIgnoreCase))
            {
                selected.Add(LineSourceKind.Rebar);
                selected.Add(LineSourceKind.RebarInSystem);
                continue;
            }

            // Other tags must match a LoadSettings enum member name case-insensitively; an unknown
            // tag is skipped silently.
            if (Enum.TryParse<LineSourceKind>(tag, ignoreCase: true, out var kind))
            {
                selected.Add(kind);
            }
        }

        return selected;
    }

    /// <summary>
    /// Returns true with 0 for blank text, so callers must check for a negative value separately.
    /// </summary>
    private bool TryParseMinLength(out double minLengthMm)
    {
        minLengthMm = 0;
        var text = MinLengthTextBox.Text?.Trim();

        if (string.IsNullOrWhiteSpace(text))
        {
            return true; // default stays 0.0
        }

        // Try the current culture first, then the invariant culture
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out minLengthMm))
        {
            return true;
        }

        // Example: in a culture that uses a comma for decimals and does not accept a dot, "12.5"
        // fails the first parse and succeeds here as 12.5; under an English culture "12,5" fails
        // both parses and the method returns false.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out minLengthMm))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The dropdown is enabled only while the toggle is checked; a missing toggle counts as
    /// unchecked and turns the flag off.
    /// </summary>
    private void AddSetDimensionsCheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        AddSetDimensions = AddSetDimensionsToggle?.IsChecked == true;
        if (SetDimensionStyleDropdown != null)
        {
            SetDimensionStyleDropdown.IsEnabled = AddSetDimensions;
        }
    }

    /// <summary>
    /// Same pattern as the set-dimension handler: the flag and the dropdown's enabled state follow
    /// the rebar tag toggle.
    /// </summary>
    private void AddRebarTagsCheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        AddRebarTags = AddRebarTagsToggle?.IsChecked == true;
        if (RebarTagDropdown != null)
        {
            RebarTagDropdown.IsEnabled = AddRebarTags;
        }
    }

    /// <summary>
    /// The break line text box is enabled only while the toggle is checked.
    /// </summary>
    private void AddBreakLinesCheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        AddBreakLines = AddBreakLinesToggle?.IsChecked == true;
        if (BreakLineFamilyTextBox != null)
        {
            BreakLineFamilyTextBox.IsEnabled = AddBreakLines;
        }
    }

    /// <summary>
    /// The height marker dropdown is enabled only while the toggle is checked.
    /// </summary>
    private void AddHeightMarkersCheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        AddHeightMarkers = AddHeightMarkersToggle?.IsChecked == true;
        if (HeightMarkerTypeDropdown != null)
        {
            HeightMarkerTypeDropdown.IsEnabled = AddHeightMarkers;
        }
    }

    /// <summary>
    /// Splits on commas and trims each piece, so " A, ,B ,," yields ["A", "B"]; a missing text box
    /// gives an empty list.
    /// </summary>
    private IList<string> ParseRebarShapeIgnoreFilters()
    {
        return (RebarShapeIgnoreTextBox?.Text ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
    }

    private void SaveSettings()
    {
        try
        {
            // Types are stored by name; unparseable minimum-length text is saved as null, while
            // blank text is saved as 0 because TryParseMinLength accepts it.
            var settings = new SectionViewsSettings
            {
                SelectedCategoryTags = GetCategoryCheckBoxes()
                    .Where(c => c.IsChecked == true && c.Tag is string)
                    .Select(c => c.Tag as string)
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .ToList(),
                MinLengthMm = TryParseMinLength(out var minLength) ? minLength : (double?)null,
                DimensionTypeName = (DimensionStyleComboBox?.SelectedItem as DimensionType)?.Name,
                AddSetDimensions = AddSetDimensions,
                SetDimensionTypeName = (SetDimensionStyleDropdown?.SelectedItem as DimensionType)?.Name,
                AddRebarTags = AddRebarTags,
                RebarTagTypeName = (RebarTagDropdown?.SelectedItem as FamilySymbol)?.Name,
                AddBreakLines = AddBreakLines,
                BreakLineFamilyName = BreakLineFamilyTextBox?.Text,
                RebarShapeIgnoreText = RebarShapeIgnoreTextBox?.Text,
                AddHeightMarkers = AddHeightMarkers,
                HeightMarkerTypeName = (HeightMarkerTypeDropdown?.SelectedItem as SpotDimensionType)?.Name
            };
            // Any exception from building or saving the settings is swallowed, so closing the
            // dialog never fails because of them.
            settings.Save();
        }
        catch
        {
            // Silent fail on save
        }
    }

    private void LoadSettings()
    {
        // A null result leaves every constructor default in place.
        var settings = SectionViewsSettings.Load();
        if (settings == null)
        {
            return;
        }

        // Restore min length
        if (settings.MinLengthMm.HasValue)
        {
            MinLengthTextBox.Text = settings.MinLengthMm.Value.ToString(CultureInfo.InvariantCulture);
        }

        // Restore break line family
        if (!string.IsNullOrWhiteSpace(settings.BreakLineFamilyName) && BreakLineFamilyTextBox != null)
        {
            BreakLineFamilyTextBox.Text = settings.BreakLineFamilyName;
        }

        // Restore rebar shape ignore filters
        if (RebarShapeIgnoreTextBox != null)
        {
            // Assigned unconditionally, so a saved null or empty value clears the text box.
            RebarShapeIgnoreTextBox.Text = settings.RebarShapeIgnoreText;
        }

        // Restore category selections
        ApplyCategorySettings(settings.SelectedCategoryTags);

        // Restore dimension type selections
        ApplyDimensionSettings(settings);

        // Restore rebar settings
        ApplyRebarSettings(settings);

        // Restore break line settings
        ApplyBreakLineSettings(settings);

        // Restore height marker settings
        ApplyHeightMarkerSettings(settings);
    }

    /// <summary>
    /// A null or empty saved list leaves the checkboxes as the XAML defines them.
    /// </summary>
    private void ApplyCategorySettings(IList<string>? selectedTags)
    {
        if (selectedTags == null || !selectedTags.Any())
        {
            return;
        }

        // A case-insensitive set, so saved tags match regardless of letter case.
        var tagSet = new HashSet<string>(selectedTags, StringComparer.OrdinalIgnoreCase);
        foreach (var cb in GetCategoryCheckBoxes())
        {
            if (cb.Tag is string tag)
            {
                // Every tagged checkbox is overwritten, so categories absent from the saved list
                // become unchecked.
                cb.IsChecked = tagSet.Contains(tag);
            }
        }
    }

    /// <summary>
    /// AddSetDimensions itself is assigned only in the constructor and in
    /// AddSetDimensionsCheckBox_OnChecked, so setting IsChecked here reaches the flag only through
    /// that handler.
    /// </summary>
    private void ApplyDimensionSettings(SectionViewsSettings settings)
    {
        // Set dimensions checkbox
        AddSetDimensionsCheckBox.IsChecked = settings.AddSetDimensions;

        // Restore dimension type
        if (!string.IsNullOrWhiteSpace(settings.DimensionTypeName))
        {
            // First case-insensitive match in the caller's list order; a name no longer present
            // leaves the index-0 default selected.
            var dimType = _dimensionTypes.FirstOrDefault(d =>
                d.Name.Equals(settings.DimensionTypeName, StringComparison.OrdinalIgnoreCase));
            if (dimType != null)
            {
                DimensionStyleComboBox.SelectedItem = dimType;
            }
        }

        // Restore set dimension type
        if (!string.IsNullOrWhiteSpace(settings.SetDimensionTypeName) && SetDimensionStyleDropdown != null)
        {
            var setDimType = _dimensionTypes.FirstOrDefault(d =>
                d.Name.Equals(settings.SetDimensionTypeName, StringComparison.OrdinalIgnoreCase));
            if (setDimType != null)
            {
                SetDimensionStyleDropdown.SelectedItem = setDimType;
            }
        }
    }

    /// <summary>
    /// Restores the tag toggle and then the tag type, looked up by name in the same way as the
    /// dimension types.
    /// </summary>
    private void ApplyRebarSettings(SectionViewsSettings settings)
    {
        // Tag checkbox
        AddRebarTagsCheckBox.IsChecked = settings.AddRebarTags;

        // Tag type
        if (!string.IsNullOrWhiteSpace(settings.RebarTagTypeName) && RebarTagDropdown != null)
        {
            // Matches against the unsorted _rebarTagTypes, so with duplicate names the first in
            // the caller's order wins.
            var tagType = _rebarTagTypes.FirstOrDefault(r =>
                r.Name.Equals(settings.RebarTagTypeName, StringComparison.OrdinalIgnoreCase));
            if (tagType != null)
            {
                RebarTagDropdown.SelectedItem = tagType;
            }
        }
    }

    /// <summary>
    /// Only the toggle is restored here; the family name text was already restored in LoadSettings.
    /// </summary>
    private void ApplyBreakLineSettings(SectionViewsSettings settings)
    {
        AddBreakLinesCheckBox.IsChecked = settings.AddBreakLines;
    }

    /// <summary>
    /// Restores the marker toggle and then looks up the saved spot dimension type by name, keeping
    /// the default when nothing matches.
    /// </summary>
    private void ApplyHeightMarkerSettings(SectionViewsSettings settings)
    {
        // Height marker checkbox
        AddHeightMarkersCheckBox.IsChecked = settings.AddHeightMarkers;

        // Marker type
        if (!string.IsNullOrWhiteSpace(settings.HeightMarkerTypeName) && HeightMarkerTypeDropdown != null)
        {
            var markerType = _spotDimensionTypes.FirstOrDefault(s =>
                s.Name.Equals(settings.HeightMarkerTypeName, StringComparison.OrdinalIgnoreCase));
            if (markerType != null)
            {
                HeightMarkerTypeDropdown.SelectedItem = markerType;
            }
        }
    }
}
