/*
 * A modal dialog with three parameter pickers and three value boxes collects up to three parameter
 * assignments. The constructor fills every picker from the same name list and preselects "Раздел",
 * "Марка" and "Комментарии" where present. It then overlays any earlier assignments. Apply gathers
 * the filled rows and rejects an empty set or a parameter chosen twice; on success it stores them
 * in Assignments and closes with DialogResult true. Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LIRA_PathReinf.UI
{
    public partial class PathParametersWindow : Window
    {
        private readonly List<string> _parameterNames;

        /// <summary>
        /// Stays an empty list unless Apply succeeds, so read it only after a true dialog result.
        /// </summary>
        internal List<PathParameterAssignment> Assignments { get; private set; } = new();

        internal PathParametersWindow(IEnumerable<string> parameterNames, IEnumerable<PathParameterAssignment> initialAssignments = null)
        {
            // Must run first, because it creates the combo and text box fields used below.
            InitializeComponent();
            _parameterNames = (parameterNames ?? Enumerable.Empty<string>()).ToList();
            InitializeCombo(ParameterCombo1, "Раздел");
            InitializeCombo(ParameterCombo2, "Марка");
            InitializeCombo(ParameterCombo3, "Комментарии");
            ApplyInitialAssignments(initialAssignments);
        }

        private void InitializeCombo(ComboBox combo, string preferredName)
        {
            combo.ItemsSource = _parameterNames;
            var preferredIndex = _parameterNames.FindIndex(x => string.Equals(x, preferredName, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first name, or to no selection when the list is empty.
            combo.SelectedIndex = preferredIndex >= 0 ? preferredIndex : _parameterNames.Count > 0 ? 0 : -1;
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            var assignments = new List<PathParameterAssignment>();
            AddAssignment(assignments, ParameterCombo1, ValueText1);
            AddAssignment(assignments, ParameterCombo2, ValueText2);
            AddAssignment(assignments, ParameterCombo3, ValueText3);

            if (assignments.Count == 0)
            {
                MessageBox.Show(this,
                    "Заполните хотя бы одно значение.",
                    "Параметры", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Names are compared ignoring case, so choosing the same parameter in two rows is
            // refused even with different values.
            var duplicate = assignments
                .GroupBy(x => x.ParameterName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                MessageBox.Show(this,
                    $"Параметр \"{duplicate.Key}\" выбран несколько раз.",
                    "Параметры", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Assignments = assignments;
            DialogResult = true;
            Close();
        }

        private void ApplyInitialAssignments(IEnumerable<PathParameterAssignment> initialAssignments)
        {
            // Only the first three non-null entries are used and are mapped to rows in order; null
            // entries are skipped and do not take a row.
            var source = (initialAssignments ?? Enumerable.Empty<PathParameterAssignment>())
                .Where(x => x != null)
                .Take(3)
                .ToList();

            ApplyInitialAssignment(ParameterCombo1, ValueText1, source.ElementAtOrDefault(0));
            ApplyInitialAssignment(ParameterCombo2, ValueText2, source.ElementAtOrDefault(1));
            ApplyInitialAssignment(ParameterCombo3, ValueText3, source.ElementAtOrDefault(2));
        }

        private void ApplyInitialAssignment(ComboBox combo, TextBox valueText, PathParameterAssignment assignment)
        {
            if (assignment == null) return;
            var index = _parameterNames.FindIndex(x => string.Equals(x, assignment.ParameterName, StringComparison.OrdinalIgnoreCase));
            // A name missing from the list leaves the preselected name in place but still fills in
            // the value.
            if (index >= 0) combo.SelectedIndex = index;
            valueText.Text = assignment.Value ?? string.Empty;
        }

        private static void AddAssignment(List<PathParameterAssignment> assignments, ComboBox combo, TextBox valueText)
        {
            var parameterName = combo.SelectedItem as string;
            // Values are trimmed, and a row with a blank value or no selected name is left out
            // without a message.
            var value = valueText.Text?.Trim();
            if (string.IsNullOrWhiteSpace(value)) return;
            if (string.IsNullOrWhiteSpace(parameterName)) return;
            assignments.Add(new PathParameterAssignment
            {
                ParameterName = parameterName.Trim(),
                Value = value,
            });
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
