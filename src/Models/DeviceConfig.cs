/*
 * One terminal the agent visits. The id is the backend's number for it and keeps the backend's
 * lower-case name.
 */
namespace ZkSyncAgent.Models
{
    public class DeviceConfig
    {
        public int id { get; set; }
        public string Name { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public int Port { get; set; } = 4370;
    }
}
