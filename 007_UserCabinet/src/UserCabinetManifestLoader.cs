using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UserCabinet
{
    /// <summary>The installed delivery, as its labels read in the cabinet.</summary>
    internal sealed class UserCabinetManifest
    {
        public string ChannelLabel { get; set; }
        public string RevitYearLabel { get; set; }
        public string VersionLabel { get; set; }
        public string ManifestDateLabel { get; set; }
        public string SourceLabel { get; set; }
    }

    /// <summary>
    /// Reads UserCabinet.manifest.json beside the plug-in (channel, revitYear, version, date, source). A missing
    /// or broken file, or a missing field, gives readable fallback labels.
    /// </summary>
    internal static class UserCabinetManifestLoader
    {
        private const string FileName = "UserCabinet.manifest.json";

        public static UserCabinetManifest Load()
        {
            ManifestFile file = null;
            string problem = null;
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(typeof(UserCabinetManifestLoader).Assembly.Location) ?? string.Empty, FileName);
                if (File.Exists(path))
                {
                    file = JsonConvert.DeserializeObject<ManifestFile>(File.ReadAllText(path));
                }
                else
                {
                    problem = "Манифест поставки не найден";
                }
            }
            catch (Exception)
            {
                problem = "Манифест поставки повреждён";
            }

            file = file ?? new ManifestFile();
            return new UserCabinetManifest
            {
                ChannelLabel = "Канал обновлений: " + (string.IsNullOrWhiteSpace(file.Channel) ? "не указан" : file.Channel.Trim()),
                RevitYearLabel = file.RevitYear > 0 ? "Revit " + file.RevitYear : "Версия Revit не указана",
                VersionLabel = "Версия поставки: " + (string.IsNullOrWhiteSpace(file.Version) ? "неизвестна" : file.Version.Trim()),
                ManifestDateLabel = "Дата поставки: " + (file.Date.HasValue ? file.Date.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "неизвестна"),
                SourceLabel = problem ?? "Источник: " + (string.IsNullOrWhiteSpace(file.Source) ? "не указан" : file.Source.Trim())
            };
        }

        private sealed class ManifestFile
        {
            [JsonProperty("channel")]
            public string Channel { get; set; }

            [JsonProperty("revitYear")]
            public int RevitYear { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("date")]
            public DateTime? Date { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }
        }
    }
}
