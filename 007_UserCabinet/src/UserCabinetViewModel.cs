/*
 * Holds the text shown in the cabinet view. Create gathers a runtime snapshot, the manifest and
 * the assembly's version info and formats them into fixed labels. Every property is set once in
 * the constructor except ActivationStatus. ActivationStatus alone raises PropertyChanged, so
 * progress messages can update the view in place. Showing new license data therefore needs a new
 * instance.
 */
using System;
using System.Globalization;
using System.Windows;
using QuaviBex.RevitCommon;

namespace UserCabinet
{
    internal sealed class UserCabinetViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _activationStatus;

        /// <summary>
        /// Assignments go straight to fields and get-only properties, so construction raises no
        /// PropertyChanged.
        /// </summary>
        private UserCabinetViewModel(
            string pluginTitleLabel,
            string pluginVersionLabel,
            string badgeText,
            string licenseName,
            string licenseCode,
            string deviceUsage,
            string deviceUsageHint,
            string licenseExpiresOn,
            string daysLeftLabel,
            string licenseStatus,
            string licenseStatusHint,
            string planName,
            string updateChannel,
            string revitYearLabel,
            string supportLevel,
            string manifestVersionLabel,
            string manifestDateLabel,
            string manifestSource,
            Visibility browserActivationVisibility,
            string activationStatus)
        {
            PluginTitleLabel = pluginTitleLabel;
            PluginVersionLabel = pluginVersionLabel;
            BadgeText = badgeText;
            LicenseName = licenseName;
            LicenseCode = licenseCode;
            DeviceUsage = deviceUsage;
            DeviceUsageHint = deviceUsageHint;
            LicenseExpiresOn = licenseExpiresOn;
            DaysLeftLabel = daysLeftLabel;
            LicenseStatus = licenseStatus;
            LicenseStatusHint = licenseStatusHint;
            PlanName = planName;
            UpdateChannel = updateChannel;
            RevitYearLabel = revitYearLabel;
            SupportLevel = supportLevel;
            ManifestVersionLabel = manifestVersionLabel;
            ManifestDateLabel = manifestDateLabel;
            ManifestSource = manifestSource;
            BrowserActivationVisibility = browserActivationVisibility;
            _activationStatus = activationStatus;
        }

        public string PluginTitleLabel { get; }

        public string PluginVersionLabel { get; }

        public string BadgeText { get; }

        public string LicenseName { get; }

        public string LicenseCode { get; }

        public string DeviceUsage { get; }

        public string DeviceUsageHint { get; }

        public string LicenseExpiresOn { get; }

        public string DaysLeftLabel { get; }

        public string LicenseStatus { get; }

        public string LicenseStatusHint { get; }

        public string PlanName { get; }

        public string UpdateChannel { get; }

        public string RevitYearLabel { get; }

        public string SupportLevel { get; }

        public string ManifestVersionLabel { get; }

        public string ManifestDateLabel { get; }

        public string ManifestSource { get; }

        /// <summary>
        /// Collapsed when the snapshot reports an activated license, Visible otherwise.
        /// </summary>
        public Visibility BrowserActivationVisibility { get; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string ActivationStatus
        {
            get { return _activationStatus; }
            // The setter is private, so outside code goes through SetActivationStatus.
            private set
            {
                // An identical value raises no event, so repeated status reports cause no
                // rebinding.
                if (string.Equals(_activationStatus, value, StringComparison.Ordinal))
                {
                    return;
                }

                _activationStatus = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ActivationStatus)));
            }
        }

        public void SetActivationStatus(string value)
        {
            // Null is stored as an empty string, so the bound text is never null.
            ActivationStatus = value ?? string.Empty;
        }

        /// <summary>
        /// Without a result, the snapshot comes from the parameterless Load. With a result, it
        /// comes from the overload that takes the activation result.
        /// </summary>
        public static UserCabinetViewModel Create(BrowserActivationResult activationResult = null)
        {
            // The fixed ru-RU culture makes month names Russian whatever the user's Windows locale
            // is.
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            var manifest = UserCabinetManifestLoader.Load();
            var versionInfo = PluginVersionInfo.Get(typeof(UserCabinetControl).Assembly);
            var snapshot = activationResult == null
                ? RuntimeSnapshot.Load()
                : RuntimeSnapshot.Load(activationResult);

            // The expiry is converted to local time before the date is formatted, so near midnight
            // the shown day can differ from the UTC day; with no expiry a placeholder is shown.
            // The snapshot's channel and Revit year take priority, and the manifest values are
            // used only when those are null.
            return new UserCabinetViewModel(
                PluginVersionInfo.FormatWindowTitle("Личный кабинет QuaviBex", typeof(UserCabinetControl).Assembly),
                "Версия сборки: " + versionInfo.DisplayVersion,
                snapshot.BadgeText,
                snapshot.LicenseName,
                snapshot.LicenseCode,
                snapshot.DeviceUsage,
                snapshot.DeviceUsageHint,
                snapshot.LicenseExpiresAtUtc.HasValue
                    ? snapshot.LicenseExpiresAtUtc.Value.ToLocalTime().ToString("dd MMMM yyyy", culture)
                    : "ожидает синхронизацию",
                BuildDaysLeftLabel(snapshot.LicenseExpiresAtUtc),
                snapshot.LicenseStatus,
                snapshot.LicenseStatusHint,
                snapshot.PlanName,
                snapshot.UpdateChannel ?? manifest.ChannelLabel,
                snapshot.RevitYearLabel ?? manifest.RevitYearLabel,
                snapshot.SupportLevel,
                manifest.VersionLabel,
                manifest.ManifestDateLabel,
                manifest.SourceLabel,
                snapshot.IsLicenseActivated ? Visibility.Collapsed : Visibility.Visible,
                activationResult == null
                    ? "Если подписка уже куплена, войдите через браузер и подключите этот Revit к личному кабинету."
                    : "Лицензия активирована.");
        }

        /// <summary>
        /// Counts whole calendar days between today and the local expiry date, ignoring the time of
        /// day.
        /// </summary>
        private static string BuildDaysLeftLabel(DateTimeOffset? expiresAtUtc)
        {
            if (!expiresAtUtc.HasValue)
            {
                return "Срок подписки будет обновлён после связи с сервером";
            }

            // For example, an expiry three local days after today gives 3, an expiry later today
            // gives 0, and one already past gives a negative count.
            var daysLeft = (expiresAtUtc.Value.ToLocalTime().Date - DateTime.Now.Date).Days;
            // Negative counts are clamped, so an expired license reads zero days rather than a
            // negative number.
            var normalized = Math.Max(daysLeft, 0);
            return "Осталось: " + normalized.ToString(CultureInfo.InvariantCulture) + " дн.";
        }
    }
}
