using System;
using System.Linq;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    /// <summary>
    /// What the cabinet shows of the licence: from the licence the loader handed in, or from a fresh activation.
    /// Never null and never throws; with no licence it shows a not-activated one.
    /// </summary>
    internal sealed class RuntimeSnapshot
    {
        public string BadgeText { get; private set; }
        public string LicenseName { get; private set; }
        public string LicenseCode { get; private set; }
        public string DeviceUsage { get; private set; }
        public string DeviceUsageHint { get; private set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; private set; }
        public string LicenseStatus { get; private set; }
        public string LicenseStatusHint { get; private set; }
        public string PlanName { get; private set; }

        /// <summary>Null when unknown: the cabinet then shows the delivery manifest's channel.</summary>
        public string UpdateChannel { get; private set; }

        /// <summary>Null when unknown: the cabinet then shows the delivery manifest's Revit year.</summary>
        public string RevitYearLabel { get; private set; }

        public string SupportLevel { get; private set; }
        public bool IsLicenseActivated { get; private set; }

        /// <summary>The licence of the runtime context that the loader registered for this plug-in.</summary>
        public static RuntimeSnapshot Load()
        {
            try
            {
                if (!QuaviBexRuntime.TryGetContext(typeof(RuntimeSnapshot).Assembly, out var context) || context?.Host?.License == null)
                {
                    return NotActivated("Плагин запущен без лицензии QuaviBex Loader.");
                }

                var host = context.Host;
                var license = host.License;
                bool active = license.State == LicenseState.Active || license.State == LicenseState.Grace;
                return new RuntimeSnapshot
                {
                    BadgeText = active ? "Лицензия активна" : "Лицензия не действует",
                    LicenseName = "QuaviBex " + (license.PlanCode ?? string.Empty).Trim(),
                    LicenseCode = license.TicketId ?? "—",
                    DeviceUsage = DeviceUsageText(license.ActiveDevices, license.MaxDevices),
                    DeviceUsageHint = "Это устройство: " + (license.DeviceId ?? "—"),
                    LicenseExpiresAtUtc = license.SubscriptionExpiresAtUtc ?? license.ExpiresAtUtc,
                    LicenseStatus = StateText(license.State),
                    LicenseStatusHint = string.IsNullOrWhiteSpace(license.StatusMessage) ? string.Empty : license.StatusMessage,
                    PlanName = license.PlanCode ?? "—",
                    UpdateChannel = string.IsNullOrWhiteSpace(host.Channel) ? null : "Канал обновлений: " + host.Channel,
                    RevitYearLabel = host.RevitYear > 0 ? "Revit " + host.RevitYear : null,
                    SupportLevel = active ? "Поддержка по подписке" : "—",
                    IsLicenseActivated = active
                };
            }
            catch (Exception ex)
            {
                return NotActivated("Не удалось прочитать лицензию: " + ex.Message);
            }
        }

        /// <summary>The ticket of an activation that just succeeded, without re-reading the files it wrote.</summary>
        public static RuntimeSnapshot Load(BrowserActivationResult result)
        {
            var ticket = result?.Ticket;
            if (ticket == null)
            {
                return Load();
            }

            var years = ticket.RevitYears ?? new System.Collections.Generic.List<int>();
            return new RuntimeSnapshot
            {
                BadgeText = "Лицензия активна",
                LicenseName = "QuaviBex " + (ticket.PlanName ?? ticket.PlanCode ?? string.Empty).Trim(),
                LicenseCode = ticket.TicketId ?? "—",
                DeviceUsage = DeviceUsageText(result.ActiveDevices, ticket.MaxDevices),
                DeviceUsageHint = "Это устройство: " + (result.DeviceId ?? ticket.DeviceId ?? "—"),
                LicenseExpiresAtUtc = result.LicenseExpiresAtUtc ?? ticket.ExpiresAtUtc,
                LicenseStatus = StateText(LicenseState.Active),
                LicenseStatusHint = "Лицензия подтверждена в личном кабинете.",
                PlanName = ticket.PlanName ?? ticket.PlanCode ?? "—",
                UpdateChannel = null,
                RevitYearLabel = years.Count > 0 ? "Revit " + string.Join(", ", years.OrderBy(y => y)) : null,
                SupportLevel = "Поддержка по подписке",
                IsLicenseActivated = true
            };
        }

        private static RuntimeSnapshot NotActivated(string hint) => new RuntimeSnapshot
        {
            BadgeText = "Лицензия не активирована",
            LicenseName = "QuaviBex",
            LicenseCode = "—",
            DeviceUsage = "Устройство не подключено",
            DeviceUsageHint = "Войдите через браузер, чтобы подключить этот Revit к личному кабинету.",
            LicenseExpiresAtUtc = null,
            LicenseStatus = StateText(LicenseState.TicketMissing),
            LicenseStatusHint = hint,
            PlanName = "—",
            UpdateChannel = null,
            RevitYearLabel = null,
            SupportLevel = "—",
            IsLicenseActivated = false
        };

        private static string DeviceUsageText(int? active, int max) =>
            "Устройств: " + (active.HasValue ? active.Value.ToString() : "?") + " из " + (max > 0 ? max.ToString() : "?");

        private static string StateText(LicenseState state)
        {
            switch (state)
            {
                case LicenseState.Active: return "Активна";
                case LicenseState.Grace: return "Льготный период";
                case LicenseState.TicketMissing: return "Не активирована";
                case LicenseState.InvalidSignature: return "Подпись недействительна";
                case LicenseState.DeviceMismatch: return "Выдана другому устройству";
                case LicenseState.RevitYearNotAllowed: return "Эта версия Revit не входит в лицензию";
                case LicenseState.Expired: return "Истекла";
                case LicenseState.PluginDenied: return "Плагин не входит в лицензию";
                case LicenseState.Revoked: return "Отозвана";
                case LicenseState.Error: return "Ошибка проверки";
                case LicenseState.TrialExpired: return "Пробный период истёк";
                default: return "Неизвестно";
            }
        }
    }
}
