/*
 * Loads the agent settings from appsettings.json once at construction and keeps them in
 * CurrentConfig. SaveConfig writes settings to disk and only then replaces CurrentConfig. On a
 * missing or unreadable file, defaults are used.
 */
using System;
using System.IO;
using System.Text.Json;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    public class ConfigService
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current working directory.
        /// </summary>
        private readonly string _filePath = "appsettings.json";
        public AppSettings CurrentConfig { get; private set; }

        public ConfigService()
        {
            CurrentConfig = LoadConfig();
        }

        private AppSettings LoadConfig()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    var config = JsonSerializer.Deserialize<AppSettings>(json);
                    
                    if (config == null) 
                    {
                        config = new AppSettings();
                    }

                    // Migration: Old Version -> New Version
                    if (config.Devices.Count == 0 && !string.IsNullOrEmpty(config.DefaultDeviceIp))
                    {
                        config.Devices.Add(new DeviceConfig 
                        { 
                            IpAddress = config.DefaultDeviceIp, 
                            Port = config.DefaultDevicePort,
                            Name = "Default Device"
                        });
                        SaveConfig(config); // Save migrated settings
                    }
                    
                    return config;
                }
            }
            catch (Exception ex)
            {
                // A parse or read error is logged and falls through to defaults, without
                // overwriting the existing file.
                Console.WriteLine("Error loading config: " + ex.Message);
            }

            // Default configuration if file doesn't exist
            return new AppSettings();
        }

        public void SaveConfig(AppSettings config)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(_filePath, json);
                // CurrentConfig changes only after the write succeeds. After a failed save, the
                // in-memory settings still match what is on disk.
                CurrentConfig = config;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving config: " + ex.Message);
            }
        }
    }
}
