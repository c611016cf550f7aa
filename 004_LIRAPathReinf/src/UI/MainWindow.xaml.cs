/*
 * Runs a WPF window inside Revit that keeps the user's reinforcement inputs in a bound UiState.
 * Button clicks become requests to Revit: each action button stores a UiRequestKind on the single
 * UiExternalHandler and raises the ExternalEvent, so the work runs later in Revit's API context
 * instead of inside the click handler. Settings are loaded when the window is built and saved
 * before the analyse, place and new-dop requests and on close. Picked hosts, the axes and the busy
 * flag are internal fields, and the handler is built with a reference to this window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LIRA_PathReinf.Models;

namespace LIRA_PathReinf.UI
{
    public partial class MainWindow : Window
    {
        public UiState VM { get; } = new UiState();
        /// <summary>
        /// Hosts and axes are internal so other code in the assembly, such as the handler that
        /// receives this window, can fill and read them. _axes stays null until axes are restored
        /// or picked.
        /// </summary>
        internal readonly List<HostConstruct> _hosts = new List<HostConstruct>();
        readonly UIApplication _uiapp;
        readonly UIDocument _uidoc;
        readonly Document _doc;
        UiExternalHandler _handler; ExternalEvent _extEvent;
        /// <summary>
        /// _busy is set by the analyse, place and new-dop buttons, and those buttons refuse to
        /// start while it is true. Within this class it is cleared only in OnClosed. Picking and
        /// paint ignore it.
        /// </summary>
        internal AxisPair _axes; internal bool _busy;

        public MainWindow(UIApplication uiapp)
        {
            InitializeComponent();
            Title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle("Доп армирование по траектории", typeof(MainWindow).Assembly);

            _uiapp = uiapp; 
            _uidoc = uiapp.ActiveUIDocument; 
            _doc = _uidoc.Document;
            DataContext = VM;

            // восстановка верной оси из настроек

            var stored = SettingsManager.Load();
            // Axes are restored only when both stored strings parse. Otherwise _axes stays null
            // and the axis labels keep their defaults.
            if (stored != null)
            {
                var sx = ParseStoredVec(stored.AxisX);
                var sy = ParseStoredVec(stored.AxisY);
                if (sx != null && sy != null)
                {
                    _axes = new AxisPair { X = sx, Y = sy };
                    VM.AxisXText = FormatVec(sx);
                    VM.AxisYText = FormatVec(sy);
                    AppendLog("Оси восстановлены из настроек.");
                }
            }

            // Загружаем сохранённые настройки и применяем в VM
            var s = SettingsManager.Load();
            ApplySettingsToVM(s);

            // Сделать окно собственником Revit, чтобы не прятался
            SetOwnerToRevit();

            // The handler and event are created last, after the VM is filled. Every button handler
            // needs both to be non-null.
            _handler = new UiExternalHandler(this, _uiapp);
            _extEvent = ExternalEvent.Create(_handler);
        }

        void SetOwnerToRevit()
        {
            var parent = _uiapp?.MainWindowHandle ?? IntPtr.Zero;
            // A zero main-window handle leaves the window without an owner. With an owner, the
            // window stays above Revit and shows no taskbar button of its own.
            if (parent != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = parent;
                ShowInTaskbar = false;
            }
        }

        public void SetBusy(bool on) { _busy = on; }

        /// <summary>
        /// Each call reassigns Log, so every appended line raises one change notification.
        /// </summary>
        public void AppendLog(string s) { VM.Log += s + Environment.NewLine; }
        /// <summary>
        /// Display form with three decimals and "; " separators. For example, (1, 0.5, 0) becomes
        /// "1.000; 0.500; 0.000". The stored form comes from VecToStore.
        /// </summary>
        public static string FormatVec(XYZ v) { return string.Format(CultureInfo.InvariantCulture, "{0:F3}; {1:F3}; {2:F3}", v.X, v.Y, v.Z); }

        // Применить из UserSettings → VM
        private void ApplySettingsToVM(UserSettings s)
        {
            // Null or blank strings and a zero tolerance keep the VM defaults. The integer and
            // boolean fields are copied as they are, so a stored zero diameter or cover overrides
            // the default.
            if (s == null) return;

            VM.FirstMesh = s.FirstMesh ?? VM.FirstMesh;
            VM.ThirdMesh = s.ThirdMesh ?? VM.ThirdMesh;

            VM.BackgroundDiameterMm = s.BackgroundDiameterMm;
            VM.BackgroundSpacingMm = s.BackgroundSpacingMm;
            VM.CoverTopMm = s.CoverTopMm;
            VM.CoverBottomMm = s.CoverBottomMm;

            VM.LowX = s.LowX;
            VM.LowY = s.LowY;
            VM.TopX = s.TopX;
            VM.TopY = s.TopY;

            VM.AddDiametersCsv = string.IsNullOrWhiteSpace(s.AddDiametersCsv) ? VM.AddDiametersCsv : s.AddDiametersCsv;
            VM.AnchorageCsv = string.IsNullOrWhiteSpace(s.AnchorageCsv) ? VM.AnchorageCsv : s.AnchorageCsv;
            VM.PreferredLengthsCsv = string.IsNullOrWhiteSpace(s.PreferredLengthsCsv) ? VM.PreferredLengthsCsv : s.PreferredLengthsCsv;

            VM.ToleranceMm = s.ToleranceMm == 0 ? VM.ToleranceMm : s.ToleranceMm;
        }


        // Считать из VM → UserSettings (включая оси)
        private UserSettings CaptureSettingsFromVM()
        {
            var s = new UserSettings
            {
                // привязки ComboBox'ов
                FirstMesh = VM.FirstMesh,
                ThirdMesh = VM.ThirdMesh,

                BackgroundDiameterMm = VM.BackgroundDiameterMm,
                BackgroundSpacingMm  = VM.BackgroundSpacingMm,

                CoverTopMm    = VM.CoverTopMm,
                CoverBottomMm = VM.CoverBottomMm,

                LowX = VM.LowX,
                LowY = VM.LowY,
                TopX = VM.TopX,
                TopY = VM.TopY,

                AddDiametersCsv      = VM.AddDiametersCsv,
                AnchorageCsv         = VM.AnchorageCsv,
                PreferredLengthsCsv  = VM.PreferredLengthsCsv,

                ToleranceMm = VM != null ? VM.ToleranceMm : 50
            };

            // Оси (если уже выбраны)
            if (_axes != null)
            {
                // Axes are written only once they exist. Saving before any pick leaves AxisX and
                // AxisY null, and the next load then skips restoring them.
                s.AxisX = VecToStore(_axes.X);
                s.AxisY = VecToStore(_axes.Y);
            }

            return s;
        }

        void OnPickHostsClick(object s, RoutedEventArgs e) { _handler.Kind = UiRequestKind.PickHosts; _extEvent.Raise(); }
        void OnPickAxesClick(object s, RoutedEventArgs e) { _handler.Kind = UiRequestKind.PickAxes; _extEvent.Raise(); }
        /// <summary>
        /// Settings are saved before the request is raised, so the stored values match what was on
        /// screen when the request started.
        /// </summary>
        void OnAnalyzePatchesClick(object s, RoutedEventArgs e) { if (_busy) return; SettingsManager.Save(CaptureSettingsFromVM()); _handler.Kind = UiRequestKind.AnalyzePatches; SetBusy(true); _extEvent.Raise(); }
        void OnPlaceAdditionalRebarClick(object s, RoutedEventArgs e) { if (_busy) return; SettingsManager.Save(CaptureSettingsFromVM()); _handler.Kind = UiRequestKind.PlaceRebar; SetBusy(true); _extEvent.Raise(); }
        void OnCloseClick(object s, RoutedEventArgs e) => Close();
        protected override void OnClosed(EventArgs e) { base.OnClosed(e); SettingsManager.Save(CaptureSettingsFromVM()); SetBusy(false); _extEvent.Raise(); }
        void OnNewDopClick(object s, RoutedEventArgs e) { if (_busy) return; SettingsManager.Save(CaptureSettingsFromVM()); try { _handler.Kind = UiRequestKind.NewDop; _extEvent.Raise(); } catch (Exception ex) { AppendLog("Ошибка запуска анализа нового допа: " + ex.Message); } SetBusy(true); _extEvent.Raise(); }
        void OnPaintClick(object s, RoutedEventArgs e) { try { _handler.Kind = UiRequestKind.Paint; _extEvent.Raise(); } catch (Exception ex) { AppendLog("Ошибка запуска 'Краска': " + ex.Message); } }


        /// <summary>
        /// Uses the round-trip "R" format with invariant culture and ';' separators, so
        /// ParseStoredVec reads back the same doubles whatever the user's decimal separator is.
        /// </summary>
        public static string VecToStore(XYZ v)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:R};{1:R};{2:R}", v.X, v.Y, v.Z);
        }

        public static XYZ ParseStoredVec(string s)
        {
            // Returns null for blank input, for any number of ';' parts other than three, and for
            // any part that is not an invariant-culture number. For example, "1;0" and "1,5;0;0"
            // both give null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var parts = s.Split(';');
            if (parts.Length != 3) return null;

            double x, y, z;
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)) return null;
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) return null;
            if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)) return null;
            return new XYZ(x, y, z);
        }
    }
}
