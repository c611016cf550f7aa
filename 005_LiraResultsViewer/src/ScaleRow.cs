/*
 * Editable scale row for a WPF grid. ReinforcementText, AreaSum and AreaText are recomputed from
 * Terms on every read. Only Color raises PropertyChanged by itself. After Terms or IsOverflow
 * change, RefreshComputed must be called so bound columns show the new values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace LiraResultsViewer
{
    public class ScaleRow : INotifyPropertyChanged
    {
        private Color _color = Colors.LightGray;

        public ObservableCollection<ScaleTerm> Terms { get; } = new();

        public Color Color
        {
            get => _color;
            set { _color = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Строка соответствует диапазону больше последней строки шкалы.
        /// </summary>
        public bool IsOverflow { get; set; }

        public string ReinforcementText => IsOverflow
            ? "Больше последней"
            : string.Join(" + ", Terms.Select(t => t.ToString()));

        /// <summary>
        /// Sums each term's area; empty Terms gives 0. A single term S200ø12 gives about 5.655.
        /// </summary>
        public double AreaSum => Terms.Sum(t => t.AreaCm2PerM);

        /// <summary>
        /// Three decimals in invariant culture, so the S200ø12 row reads "5.655" with a dot; an
        /// overflow row shows "&gt;" instead.
        /// </summary>
        public string AreaText => IsOverflow ? ">" : AreaSum.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Вызывает у DataGrid перерисовку вычисляемых колонок.</summary>
        public void RefreshComputed()
        {
            OnPropertyChanged(nameof(ReinforcementText));
            OnPropertyChanged(nameof(AreaSum));
            OnPropertyChanged(nameof(AreaText));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
