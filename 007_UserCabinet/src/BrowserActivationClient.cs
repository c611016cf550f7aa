/*
 * Runs a browser-based license activation for this device and stores the result on disk.
 * ActivateAsync loads or creates license_client.json under the host's Licenses directory and posts
 * a start request with the device and installation data. It opens the returned URL in the default
 * browser and polls the service until the user confirms, the server refuses or the link expires.
 * The ticket from a successful poll is signature-checked before it is written to
 * license_ticket.json. The refresh token is then saved, encrypted for the current Windows user,
 * next to the installation id. The nested private classes fix the JSON field names sent to the
 * service and stored on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaviBex.Licensing;
using Newtonsoft.Json;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    /// <summary>
    /// Returned to the UI; the two dates are parsed from the service's strings and are null when
    /// they are absent or unparsable.
    /// </summary>
    internal sealed class BrowserActivationResult
    {
        public LicenseTicket Ticket { get; set; }
        public string DeviceId { get; set; }
        public int? ActiveDevices { get; set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        public DateTimeOffset? LicenseGraceUntilUtc { get; set; }
    }

    internal sealed class BrowserActivationClient
    {
        /// <summary>
        /// Passed to BuildDeviceId; changing it changes the device id sent to the service.
        /// </summary>
        private const string DeviceSalt = "QuaviBex.Loader.Device.v1";
        private const string DefaultLicenseServiceBaseUrl = "https://license-service.example";
        /// <summary>
        /// Used as DPAPI entropy in ProtectRefreshToken, so any code that unprotects the stored
        /// token must supply the same bytes.
        /// </summary>
        private const string RefreshTokenProtectionPurpose = "QuaviBex.Loader.RefreshToken.v1";

        /// <summary>
        /// reportStatus is called without a null check and must not be null. Exceptions from any
        /// step, including a cancelled token, propagate to the caller.
        /// </summary>
        public async Task<BrowserActivationResult> ActivateAsync(
            IPluginRuntimeContext context,
            Action<string> reportStatus,
            CancellationToken cancellationToken)
        {
            if (context?.Host == null)
            {
                throw new InvalidOperationException("Runtime-контекст QuaviBex недоступен.");
            }

            string licensesDir = Path.Combine(context.Host.RootDir, "Licenses");
            var clientPath = Path.Combine(licensesDir, "license_client.json");
            var ticketPath = Path.Combine(licensesDir, "license_ticket.json");
            // Runs before the start request because ResolveInstallationId throws when no
            // installation id exists, and this call makes sure one is present.
            var settings = LoadOrCreateClientSettings(clientPath);
            var deviceId = DeviceFingerprintProvider.BuildDeviceId(DeviceSalt);
            var baseUrl = ResolveBaseUrl(settings);

            reportStatus.Invoke("Создаю заявку активации...");
            var start = await StartActivationAsync(baseUrl, context, settings, deviceId, cancellationToken);
            reportStatus.Invoke("Открываю браузер для входа в личный кабинет...");
            OpenBrowser(start.ActivationUrl);
            reportStatus.Invoke("Ожидаю подтверждение в браузере...");

            var response = await WaitForActivationAsync(baseUrl, start, cancellationToken);
            // Verification comes before both writes, so a ticket that fails it never reaches disk
            // and the stored client settings stay unchanged.
            LicenseValidation.VerifySignatureOrThrow(response.Ticket);
            SaveTicket(ticketPath, response.Ticket);
            SaveLicensedSession(clientPath, settings, response);

            return new BrowserActivationResult
            {
                Ticket = response.Ticket,
                DeviceId = deviceId,
                ActiveDevices = response.ActiveDevices,
                LicenseExpiresAtUtc = ParseOptionalUtc(response.LicenseExpiresAtUtc),
                LicenseGraceUntilUtc = ParseOptionalUtc(response.LicenseGraceUntilUtc)
            };
        }

        private static async Task<BrowserActivationStartResponse> StartActivationAsync(
            string baseUrl,
            IPluginRuntimeContext context,
            LicenseClientSettings settings,
            string deviceId,
            CancellationToken cancellationToken)
        {
            var request = new BrowserActivationStartRequest
            {
                DeviceId = deviceId,
                InstallationId = ResolveInstallationId(settings),
                DeviceName = ResolveDeviceName(settings),
                RevitYear = context.Host.RevitYear,
                Channel = context.Host.Channel,
                LoaderVersion = GetPluginVersion()
            };

            var response = await PostJsonAsync<BrowserActivationStartResponse>(
                baseUrl + "/api/license/browser/start",
                request,
                cancellationToken);
            // Each of these values is needed later: the URL to open the browser, and the id and
            // token for every poll.
            if (response == null || response.ActivationId == Guid.Empty ||
                string.IsNullOrWhiteSpace(response.ActivationUrl) ||
                string.IsNullOrWhiteSpace(response.PollToken))
            {
                throw new InvalidOperationException("Сервер не вернул ссылку активации.");
            }

            return response;
        }

        private static async Task<LicenseServiceResponse> WaitForActivationAsync(
            string baseUrl,
            BrowserActivationStartResponse start,
            CancellationToken cancellationToken)
        {
            // A missing or unparsable expiry falls back to ten minutes from now.
            var expiresAtUtc = ParseOptionalUtc(start.ExpiresAtUtc) ?? DateTimeOffset.UtcNow.AddMinutes(10);
            // Intervals below two seconds are raised to two, including the zero that an absent
            // field deserializes to.
            var pollIntervalSeconds = Math.Max(start.PollIntervalSeconds, 2);

            // Polling continues up to 15 seconds past the stated expiry. With the ten-minute
            // default and a five-second interval, that allows at most about 123 polls.
            while (DateTimeOffset.UtcNow <= expiresAtUtc.AddSeconds(15))
            {
                // The delay comes before each poll, so the first poll happens one interval after
                // the browser opens.
                await Task.Delay(TimeSpan.FromSeconds(pollIntervalSeconds), cancellationToken);
                var request = new BrowserActivationPollRequest
                {
                    ActivationId = start.ActivationId,
                    PollToken = start.PollToken
                };

                var response = await PostJsonAsync<LicenseServiceResponse>(
                    baseUrl + "/api/license/browser/poll",
                    request,
                    cancellationToken);
                // A null response maps to an empty status, which matches neither case below and
                // ends in the generic failure message.
                var status = response?.Status ?? string.Empty;
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A success without a ticket is treated as a failure, not as pending.
                if (string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase) && response.Ticket != null)
                {
                    return response;
                }

                // Any other status stops polling at once and throws the server's error text when
                // it sent one.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response?.Error)
                    ? "Активация не выполнена."
                    : response.Error);
            }

            throw new TimeoutException("Ссылка активации устарела. Запустите вход через браузер ещё раз.");
        }

        /// <summary>
        /// Each call uses a new client with a 15-second timeout. A non-success response becomes an
        /// InvalidOperationException carrying the service's error text when one is present. A
        /// success with an empty body yields default(T), which the callers check for null.
        /// </summary>
        private static async Task<T> PostJsonAsync<T>(string url, object request, CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(request);
            using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await httpClient.PostAsync(url, content, cancellationToken))
            {
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LicenseServiceResponse serviceError = null;
                    if (!string.IsNullOrWhiteSpace(responseJson))
                    {
                        // A body that is not valid JSON makes this call throw a JsonException
                        // instead of producing the message below.
                        serviceError = JsonConvert.DeserializeObject<LicenseServiceResponse>(responseJson);
                    }

                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(serviceError?.Error)
                        ? "Сервер отклонил запрос активации."
                        : serviceError.Error);
                }

                return string.IsNullOrWhiteSpace(responseJson)
                    ? default(T)
                    : JsonConvert.DeserializeObject<T>(responseJson);
            }
        }

        /// <summary>
        /// Only JSON errors are treated like a missing file; I/O errors propagate. When no usable
        /// installation id is found, a new one is generated and written back at once so that later
        /// runs reuse it.
        /// </summary>
        private static LicenseClientSettings LoadOrCreateClientSettings(string path)
        {
            LicenseClientSettings settings = null;
            if (File.Exists(path))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<LicenseClientSettings>(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (JsonException)
                {
                    settings = null;
                }
            }

            settings = settings ?? new LicenseClientSettings();
            if (string.IsNullOrWhiteSpace(settings.InstallationId))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                settings.InstallationId = Guid.NewGuid().ToString("N");
                SaveClientSettings(path, settings);
            }

            return settings;
        }

        private static void SaveTicket(string path, LicenseTicket ticket)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(
                path,
                JsonConvert.SerializeObject(ticket, Formatting.Indented),
                new UTF8Encoding(false));
        }

        private static void SaveLicensedSession(string path, LicenseClientSettings currentSettings, LicenseServiceResponse response)
        {
            // Builds a new settings object from the resolved current values plus the new token, so
            // the whole file is rewritten in one pass. An empty base URL or device name is stored
            // as its default value, and an absent token expiry is stored as an empty string.
            var settings = new LicenseClientSettings
            {
                InstallationId = ResolveInstallationId(currentSettings),
                RefreshTokenProtected = ProtectRefreshToken(response.RefreshToken),
                RefreshTokenExpiresAtUtc = response.RefreshTokenExpiresAtUtc ?? string.Empty,
                BaseUrl = ResolveBaseUrl(currentSettings),
                DeviceName = ResolveDeviceName(currentSettings)
            };

            SaveClientSettings(path, settings);
        }

        private static void SaveClientSettings(string path, LicenseClientSettings settings)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(
                path,
                JsonConvert.SerializeObject(settings, Formatting.Indented),
                new UTF8Encoding(false));
        }

        private static string ProtectRefreshToken(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new InvalidOperationException("Сервер не вернул refresh token.");
            }

            var bytes = Encoding.UTF8.GetBytes(refreshToken.Trim());
            var entropy = Encoding.UTF8.GetBytes(RefreshTokenProtectionPurpose);
            // DataProtectionScope.CurrentUser ties the encrypted token to this Windows user
            // account. The bytes are Base64-encoded so they fit in a JSON string.
            return Convert.ToBase64String(ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser));
        }

        private static void OpenBrowser(string url)
        {
            // Only absolute http or https URLs reach the shell; a relative path or any other
            // scheme throws instead of being launched.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new InvalidOperationException("Сервер вернул некорректную ссылку активации.");
            }

            // UseShellExecute makes Windows open the URL with the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }

        private static DateTimeOffset? ParseOptionalUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
            // converts a value that has one, so 10:00+03:00 becomes 07:00+00:00. Unparsable text
            // returns null instead of throwing.
            return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed)
                ? parsed
                : (DateTimeOffset?)null;
        }

        private static string ResolveBaseUrl(LicenseClientSettings settings)
        {
            // Trimming whitespace and trailing slashes keeps the appended API paths from getting a
            // doubled slash.
            return !string.IsNullOrWhiteSpace(settings?.BaseUrl)
                ? settings.BaseUrl.Trim().TrimEnd('/')
                : DefaultLicenseServiceBaseUrl;
        }

        private static string ResolveDeviceName(LicenseClientSettings settings)
        {
            // A blank stored name falls back to the generated display name.
            return !string.IsNullOrWhiteSpace(settings?.DeviceName)
                ? settings.DeviceName.Trim()
                : DeviceFingerprintProvider.BuildDisplayName();
        }

        private static string ResolveInstallationId(LicenseClientSettings settings)
        {
            // LoadOrCreateClientSettings assigns an id before either caller reaches this method,
            // so the throw below fires only if that id was lost.
            if (!string.IsNullOrWhiteSpace(settings?.InstallationId))
            {
                return settings.InstallationId.Trim();
            }

            throw new InvalidOperationException("InstallationId не найден в локальном состоянии Loader.");
        }

        private static string GetPluginVersion()
        {
            // This string is sent to the service as loaderVersion.
            var version = typeof(UserCabinetControl).Assembly.GetName().Version;
            return version == null ? "UserCabinet/0.0.0" : "UserCabinet/" + version;
        }

        /// <summary>
        /// Defines the shape of license_client.json. Renaming a C# property leaves the file format
        /// unchanged, but changing a JsonProperty name makes existing files lose that value.
        /// </summary>
        private sealed class LicenseClientSettings
        {
            [JsonProperty("installationId")]
            public string InstallationId { get; set; }

            [JsonProperty("refreshTokenProtected")]
            public string RefreshTokenProtected { get; set; }

            [JsonProperty("refreshTokenExpiresAtUtc")]
            public string RefreshTokenExpiresAtUtc { get; set; }

            [JsonProperty("baseUrl")]
            public string BaseUrl { get; set; }

            [JsonProperty("deviceName")]
            public string DeviceName { get; set; }
        }

        /// <summary>
        /// The JsonProperty names form the wire format of the start request.
        /// </summary>
        private sealed class BrowserActivationStartRequest
        {
            [JsonProperty("deviceId")]
            public string DeviceId { get; set; }

            [JsonProperty("installationId")]
            public string InstallationId { get; set; }

            [JsonProperty("deviceName")]
            public string DeviceName { get; set; }

            [JsonProperty("revitYear")]
            public int RevitYear { get; set; }

            [JsonProperty("channel")]
            public string Channel { get; set; }

            [JsonProperty("loaderVersion")]
            public string LoaderVersion { get; set; }
        }

        /// <summary>
        /// PollIntervalSeconds is 0 when the field is absent, and WaitForActivationAsync raises it
        /// to two.
        /// </summary>
        private sealed class BrowserActivationStartResponse
        {
            [JsonProperty("activationId")]
            public Guid ActivationId { get; set; }

            [JsonProperty("activationUrl")]
            public string ActivationUrl { get; set; }

            [JsonProperty("pollToken")]
            public string PollToken { get; set; }

            [JsonProperty("expiresAtUtc")]
            public string ExpiresAtUtc { get; set; }

            [JsonProperty("pollIntervalSeconds")]
            public int PollIntervalSeconds { get; set; }
        }

        private sealed class BrowserActivationPollRequest
        {
            [JsonProperty("activationId")]
            public Guid ActivationId { get; set; }

            [JsonProperty("pollToken")]
            public string PollToken { get; set; }
        }

        /// <summary>
        /// Used both for poll replies and for the error bodies of failed requests.
        /// </summary>
        private sealed class LicenseServiceResponse
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("ticket")]
            public LicenseTicket Ticket { get; set; }

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }

            [JsonProperty("refreshTokenExpiresAtUtc")]
            public string RefreshTokenExpiresAtUtc { get; set; }

            [JsonProperty("activeDevices")]
            public int? ActiveDevices { get; set; }

            [JsonProperty("licenseExpiresAtUtc")]
            public string LicenseExpiresAtUtc { get; set; }

            [JsonProperty("licenseGraceUntilUtc")]
            public string LicenseGraceUntilUtc { get; set; }

            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
