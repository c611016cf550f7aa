/*
 * Holds the window's bindable inputs and outputs, and every setter raises PropertyChanged, even
 * when the value is unchanged, so bound WPF controls refresh. MainWindow keeps these defaults when
 * the stored mesh strings are null, the CSV lists are blank or the tolerance is zero. The log and
 * the axis and host labels are written by MainWindow, not loaded from settings.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace LIRA_PathReinf.UI
{
    public class UiState : INotifyPropertyChanged
    {
        /// <summary>
        /// Property names are passed as string literals, so renaming a property without changing
        /// its string stops bound controls from updating.
        /// </summary>
        void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The FirstMesh and ThirdMesh defaults are exactly these option strings, and the same
        /// strings are saved to settings. Changing an option's text therefore leaves previously
        /// stored values unmatched.
        /// </summary>
        public IList<string> AxisOptions { get; } = new string[] { "По X", "По Y" };
        private string _firstMesh = "По X";
        private string _thirdMesh = "По Y";

        public string FirstMesh { get { return _firstMesh; } set { _firstMesh = value; Notify("FirstMesh"); } }
        public string ThirdMesh { get { return _thirdMesh; } set { _thirdMesh = value; Notify("ThirdMesh"); } }

        private int _bgD = 12, _bgS = 200;
        public int BackgroundDiameterMm { get { return _bgD; } set { _bgD = value; Notify("BackgroundDiameterMm"); } }
        public int BackgroundSpacingMm { get { return _bgS; } set { _bgS = value; Notify("BackgroundSpacingMm"); } }

        /// <summary>
        /// The 50 mm tolerance default matches the UserSettings default. MainWindow treats a stored
        /// 0 as unset and keeps this value.
        /// </summary>
        private int _ct = 25, _tol = 50, _cb = 25;
        public int CoverTopMm { get { return _ct; } set { _ct = value; Notify("CoverTopMm"); } }
        
        //доп параметры распределения - допуск на стыковку концов отрезков по Y
        public int ToleranceMm { get { return _tol; } set { _tol = value; Notify("ToleranceMm"); } }

        public int CoverBottomMm { get { return _cb; } set { _cb = value; Notify("CoverBottomMm"); } }

        /// <summary>
        /// By default the lower zone is on along X and the upper zone along Y.
        /// </summary>
        private bool _lx = true, _ly = false, _tx = false, _ty = true;
        public bool LowX { get { return _lx; } set { _lx = value; Notify("LowX"); } }
        public bool LowY { get { return _ly; } set { _ly = value; Notify("LowY"); } }
        public bool TopX { get { return _tx; } set { _tx = value; Notify("TopX"); } }
        public bool TopY { get { return _ty; } set { _ty = value; Notify("TopY"); } }

        /// <summary>
        /// The defaults hold eight diameters, eight anchorage values and ten lengths, kept as free
        /// text.
        /// </summary>
        private string _addD = "10, 12, 14, 16, 18, 20, 25, 28";
        private string _anc = "415, 500, 580, 662, 745, 830, 1035, 1160";
        private string _len = "1170, 1300, 1460, 1670, 1950, 2340, 2920, 3900, 5850, 11700";

        public string AddDiametersCsv  { get { return _addD; } set { _addD = value; Notify("AddDiametersCsv"); } }
        public string AnchorageCsv     { get { return _anc; } set { _anc = value; Notify("AnchorageCsv"); } }
        public string PreferredLengthsCsv { get { return _len; } set { _len = value; Notify("PreferredLengthsCsv"); } }

        /// <summary>
        /// HostsSummary starts as "0" and the axis labels as a dash until MainWindow writes
        /// formatted vectors into them.
        /// </summary>
        private string _hs = "0", _ax = "—", _ay = "—", _log = "";
        public string HostsSummary { get { return _hs; } set { _hs = value; Notify("HostsSummary"); } }
        public string AxisXText    { get { return _ax; } set { _ax = value; Notify("AxisXText"); } }
        public string AxisYText    { get { return _ay; } set { _ay = value; Notify("AxisYText"); } }
        public string Log          { get { return _log; } set { _log = value; Notify("Log"); } }
    }
}
