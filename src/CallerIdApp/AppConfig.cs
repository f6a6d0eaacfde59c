/*
 * Reads the call-log output path from config.json beside the application. When that file is
 * missing or unparsable, or holds a blank path, it uses the default path and writes those defaults
 * back, so the file exists afterwards. Save writes the same JSON shape, pretty-printed.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace CallerIdApp
{
    // One path only — where the call log JSON file gets written.
    public class AppConfig
    {
        public string JsonOutputPath { get; set; } = @"C:\callerid\calls.json";

        public static string ConfigFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"); }
        }

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    string json = File.ReadAllText(ConfigFilePath);
                    // Properties are matched by name. The static ConfigFilePath never appears in
                    // the JSON, because only instance properties are serialized.
                    AppConfig cfg = Serializer.Deserialize<AppConfig>(json);
                    if (cfg != null && !string.IsNullOrWhiteSpace(cfg.JsonOutputPath))
                        return cfg;
                }
            }
            catch { }

            var defaults = new AppConfig();
            defaults.Save();
            return defaults;
        }

        public void Save()
        {
            try
            {
                string json = Serializer.Serialize(this);
                File.WriteAllText(ConfigFilePath, JsonPrettyPrinter.Format(json), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
