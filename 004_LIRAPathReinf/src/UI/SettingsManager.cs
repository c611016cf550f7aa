using System;
using System.IO;
using System.Text;
using System.Windows;
using Newtonsoft.Json;

namespace LIRA_PathReinf.UI
{
    internal static class SettingsManager
    {
        /// <summary>
        /// Settings live in a per-user folder under the roaming application data directory, so each
        /// user keeps their own axes.
        /// </summary>
        private static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "QuaviBex_Data", "LIRA_PathReinf");

        private static string JsonPath => Path.Combine(Dir, "settings.json");

        /// <summary>
        /// A null argument is ignored; all I/O errors are swallowed, so a failed save leaves the
        /// previous file untouched and reports nothing.
        /// </summary>
        public static void Save(UserSettings s)
    {
        if (s == null) return;
        try
        {
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);

            // 1) Грузим существующие настройки, чтобы не затереть оси
            var old = Load();
            // Blank axes in the incoming settings are filled from the stored file, so saving other
            // fields never erases previously picked axes.
            if (old != null)
            {
                if (string.IsNullOrWhiteSpace(s.AxisX)) s.AxisX = old.AxisX;
                if (string.IsNullOrWhiteSpace(s.AxisY)) s.AxisY = old.AxisY;
            }

            // 2) Пишем через временный файл + UTF8 без BOM
            var json = JsonConvert.SerializeObject(s, Formatting.Indented);
            // Writing to a side file first means a crash mid-write cannot leave a half-written
            // settings.json behind.
            var tmp = JsonPath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // The move overwrites the old file in one step, so a failed move leaves it untouched.
            File.Move(tmp, JsonPath, overwrite: true);
        }
        catch { }
    }

        /// <summary>
        /// Returns null both when the file is absent and when it cannot be read or parsed.
        /// </summary>
        public static UserSettings Load()
        {
            try
            {
                if (File.Exists(JsonPath))
                {
                    var data = JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(JsonPath, System.Text.Encoding.UTF8));
                    if (data != null) return data;
                }
            }
            catch { }

            // если файла нет/битый — возвращаем null, чтобы вызывающий код сам решил, что делать
            return null;
        }

        /// <summary>
        /// Replaces only the two axis strings and keeps every other stored field; starts from
        /// defaults when nothing is stored.
        /// </summary>
        public static void UpsertAxes(string axisX, string axisY)
    {
        try
        {
            var s = Load() ?? new UserSettings();
            s.AxisX = axisX;
            s.AxisY = axisY;
            Save(s); 
        }
        catch { }
    }
}
}
