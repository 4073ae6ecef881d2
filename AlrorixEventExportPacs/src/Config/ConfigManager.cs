using System;
using System.IO;
using Newtonsoft.Json;

namespace Alrorix.EventExport.Pacs.Config
{
    /// <summary>
    /// Reads and writes the settings file, ServiceConfiguration.json beside the executable
    /// </summary>
    public static class ConfigManager
    {
        public static ServiceConfiguration Configuration { get; set; } = new ServiceConfiguration();

        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceConfiguration.json");

        /// <summary>
        /// Writes the current settings when there is no file yet, and then returns false
        /// </summary>
        public static bool CreateIfNotExists()
        {
            if (File.Exists(FilePath))
            {
                return true;
            }
            Save();
            return false;
        }

        public static void Load()
        {
            Configuration = JsonConvert.DeserializeObject<ServiceConfiguration>(File.ReadAllText(FilePath));
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Configuration, Formatting.Indented));
        }
    }
}
