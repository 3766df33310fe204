/*
 * Keeps user preferences in a static AppSettings instance and stores it as indented JSON in
 * appsettings.json under Koala/Settings in the per-user application data folder. Settings starts
 * with defaults; Load replaces it only when the file exists and deserializes to a non-null object,
 * and Save writes it back. Both methods catch every exception and only print it to the console.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Koala
{
    public class AppSettings
    {
        public UnitSysEnum UnitSysEnum { get; set; }
        /// <summary>
        /// Defaults of 0.005 m and 1.30 m apply when no file exists, and also when the JSON omits
        /// these properties, because the initializers run before deserialized values are assigned.
        /// </summary>
        public double LastMeshSizeMeter { get; set; } = 0.005;
        public double LastUnitLengthMeter { get; set; } = 1.30;
    }

    public static class AppSettingsManager
    {
        public static AppSettings Settings { get; private set; } = new AppSettings();
        private static string SettingsFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Koala", "Settings");
            }
        }

        private static string SettingsFile
        {
            get
            {
              return  Path.Combine(SettingsFolder, "appsettings.json");
            }
        }

        public static void Save()
        {
            try
            {
                // The folder is created on the first save.
                if (!Directory.Exists(SettingsFolder)) Directory.CreateDirectory(SettingsFolder);
                var json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
                File.WriteAllText(SettingsFile, json);
            }
            catch (Exception ex) { Console.WriteLine("Failed to save settings: " + ex.Message); }
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile);
                    var loaded = JsonConvert.DeserializeObject<AppSettings>(json);
                    // A file that deserializes to null, such as the literal null, keeps the
                    // current settings.
                    if (loaded != null) Settings = loaded;
                }
            }
            catch (Exception ex) { Console.WriteLine("Failed to load settings: " + ex.Message); }
        }
    }
}
