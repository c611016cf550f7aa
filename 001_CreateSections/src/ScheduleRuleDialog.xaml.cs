/*
 * A WPF dialog that collects four rule values: a schedule name, a view-name template, a filter
 * field name and a filter value. The constructor pre-fills the text boxes. While the template is
 * blank or still equals the last schedule name, edits to the name are copied into it. OK checks
 * the two required fields, then publishes the trimmed values through the read-only properties and
 * sets DialogResult to true. Cancel sets it to false and leaves the template and filter value
 * unset.
 */
using System.Windows;
using System.Windows.Controls;

namespace CreateSections;

public partial class ScheduleRuleDialog : Window
{
    public string ScheduleName { get; private set; }

    public string ViewNameTemplate { get; private set; }

    public string FilterFieldName { get; private set; }

    public string FilterValue { get; private set; }

    public ScheduleRuleDialog()
        : this(null, null, null, null)
    {
    }

    public ScheduleRuleDialog(string scheduleName, string viewNameTemplate, string filterFieldName, string filterValue)
    {
        InitializeComponent();
        ScheduleNameBox.Text = scheduleName ?? string.Empty;
        // A blank template starts out as the schedule name, so the two begin in step for the
        // follow logic in ScheduleNameBox_TextChanged.
        ViewNameTemplateBox.Text = string.IsNullOrWhiteSpace(viewNameTemplate) ? scheduleName ?? string.Empty : viewNameTemplate;
        FilterFieldBox.Text = filterFieldName ?? string.Empty;
        // A blank filter value is pre-filled with the literal placeholder text shown, not left
        // empty.
        FilterValueBox.Text = string.IsNullOrWhiteSpace(filterValue) ? "<Марка>" : filterValue;
    }

    /// <summary>
    /// Holds the schedule name as of the previous change, so the handler can tell whether the
    /// template was edited by hand.
    /// </summary>
    private string _followedName = string.Empty;

    private void ScheduleNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The template follows the schedule name while it is blank or still equal to the name;
        // once the user edits it, it is no longer overwritten.
        if (string.IsNullOrWhiteSpace(ViewNameTemplateBox.Text) || ViewNameTemplateBox.Text == _followedName)
            ViewNameTemplateBox.Text = ScheduleNameBox.Text;
        // Recorded after the comparison. For example, name "A" and template "A", then typing "AB":
        // the template equals the stored "A", so it becomes "AB", and "AB" is stored for the next
        // keystroke.
        _followedName = ScheduleNameBox.Text;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // These two properties are assigned before validation, so after a rejected click they
        // already hold trimmed values while the dialog stays open.
        ScheduleName = (ScheduleNameBox.Text ?? string.Empty).Trim();
        FilterFieldName = (FilterFieldBox.Text ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(ScheduleName))
        {
            MessageBox.Show("Введите имя спецификации.", "Правило спеки", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(FilterFieldName))
        {
            MessageBox.Show("Введите имя строки фильтра.", "Правило спеки", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string viewTmpl = (ViewNameTemplateBox.Text ?? string.Empty).Trim();
        // An empty template falls back to the trimmed schedule name, so ViewNameTemplate is never
        // blank after OK.
        ViewNameTemplate = string.IsNullOrWhiteSpace(viewTmpl) ? ScheduleName : viewTmpl;
        FilterValue = (FilterValueBox.Text ?? string.Empty).Trim();
        // In WPF, setting DialogResult closes a window opened with ShowDialog and gives that
        // method its return value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
