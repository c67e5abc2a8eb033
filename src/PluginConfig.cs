using System;
using System.IO;
using System.Text.Json;

namespace RE2DotNet_CC
{
    /// <summary>
    /// The plug-in's settings, kept as JSON in RE2DotNet-CC.config.json beside the loaded program.
    /// A missing or unreadable file gives the defaults, and the file is written with them.
    /// </summary>
    public class PluginConfig
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "RE2DotNet-CC.config.json");
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public bool EnableLogging { get; set; }
        public int MaxSpawnedEnemies { get; set; } = 20;
        public bool AllWeapons { get; set; }
        public bool AllowNoirCostume { get; set; }
        public bool ShowNameplates { get; set; }
        public bool AlwaysAllowSpawns { get; set; }

        /// <summary>Loads the settings and applies the logging setting.</summary>
        public static PluginConfig Load()
        {
            PluginConfig? config = null;
            try
            {
                if (File.Exists(ConfigPath))
                    config = JsonSerializer.Deserialize<PluginConfig>(File.ReadAllText(ConfigPath));
            }
            catch (Exception)
            {
            }
            if (config == null)
            {
                config = new PluginConfig();
                config.Save();
            }
            Logger.SetEnabled(config.EnableLogging);
            return config;
        }

        public void Save()
        {
            try
            {
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Options));
            }
            catch (Exception ex)
            {
                Logger.LogError($"PluginConfig: Save failed - {ex.Message}");
            }
        }
    }
}
