/*
 * A user record as the terminal holds it. A new record is enabled, so users written to a terminal
 * from the backend's list can punch.
 */
namespace ZkSyncAgent.Models
{
    public class UserInfo
    {
        public string EnrollNumber { get; set; } = "";
        public string Name { get; set; } = "";
        public string Password { get; set; } = "";
        public int Privilege { get; set; }
        public bool Enabled { get; set; } = true;
        public string CardNumber { get; set; } = "";
    }
}
