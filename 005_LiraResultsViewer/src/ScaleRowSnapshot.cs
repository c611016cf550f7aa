/*
 * Plain copy of a scale row's colour and area bound, as ApplyColorsHandler reads it.
 */
using System.Windows.Media;

namespace LiraResultsViewer
{
    public class ScaleRowSnapshot
    {
        public Color Color { get; set; }
        public double AreaSum { get; set; }
    }
}
