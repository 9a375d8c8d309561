/*
 * The agent's settings as ConfigService keeps them in appsettings.json. DefaultDeviceIp and
 * DefaultDevicePort come from older files, which ConfigService turns into an entry of Devices.
 */
using System.Collections.Generic;

namespace ZkSyncAgent.Models
{
    public class AppSettings
    {
        public int AgentPort { get; set; } = 8085;
        public string BackendUrl { get; set; } = "http://localhost:8000";
        public string ApiKey { get; set; } = "";
        public int SyncIntervalMinutes { get; set; } = 15;
        public bool AutoSyncEnabled { get; set; } = true;
        public List<DeviceConfig> Devices { get; set; } = new();
        public string DefaultDeviceIp { get; set; } = "";
        public int DefaultDevicePort { get; set; } = 4370;
    }
}
