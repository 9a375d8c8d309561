/*
 * Sync with the backend: the window's SyncService and AgentClient against the backend stand-in on
 * loopback, with the terminal stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BackendStandIn;
using Xunit;
using zkemkeeper;
using ZkSyncAgent.Models;
using ZkSyncAgent.Services;

namespace ZkSyncAgent.Tests
{
    public class SyncTests : InFolder
    {
        private const string OneDevice = "\"devices\":[{\"id\":1,\"name\":\"Gate\",\"ipAddress\":\"127.0.0.1\",\"port\":4370}]";

        /// <summary>
        /// Builds a commands array with ids numbered from 1 in argument order, all aimed at device
        /// 1; for example, Commands("reboot","shutdown") gives reboot id 1 and shutdown id 2.
        /// </summary>
        private static string Commands(params string[] names)
            => "\"commands\":[" + string.Join(",", names.Select((n, i) => $"{{\"id\":{i + 1},\"biometric_device_id\":1,\"command\":\"{n}\"}}")) + "]";

        /// <summary>
        /// Maps each reported command name to its (status, result) pair, and gives an empty map
        /// until the backend has recorded any results. Two results with the same command name would
        /// make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, (string, string)> Results(Backend backend)
            => backend.Data.TryGetProperty("command_results", out var results)
                ? results.EnumerateArray().ToDictionary(r => r.GetProperty("command").GetString()!, r => (r.GetProperty("status").GetString()!, r.GetProperty("result").GetString()!))
                : new();

        private AgentClient Client(Backend backend, string key = "agent-key")
        {
            var settings = Settings(backendUrl: backend.Url, devices: new DeviceConfig { id = 4, IpAddress = "10.0.0.4" });
            settings.ApiKey = key;
            File.WriteAllText("appsettings.json", JsonSerializer.Serialize(settings));
            return new AgentClient(new ConfigService());
        }

        [Fact]
        public void DataSyncPushesEachDevicesPunchesAfterTenSeconds()
        {
            Terminal();
            File.WriteAllText("zkdevice-127.0.0.2-4370.json", JsonSerializer.Serialize(new TerminalMemory { Punches = { new TerminalPunch { EnrollNumber = "9", Time = new DateTime(2026, 12, 17, 10, 0, 0) } } }));
            var backend = StartBackend("{\"api_key\":\"agent-key\"," + OneDevice.Replace("}]", "},{\"id\":2,\"name\":\"Hall\",\"ipAddress\":\"127.0.0.2\",\"port\":4370}]") + "}");
            Settings(autoSync: true, backendUrl: backend.Url, devices: Device());
            var w = Open();
            // The window's connection is open to the first device only.
            w.Run(() => w.Field<DataGridView>("_gridDevices").Rows[0].Selected = true);
            w.Click("Test Connection");

            // The wait allows 25 seconds, well past the ten-second delay named in the test.
            Eventually(() => w.LogLines.Any(l => l.EndsWith("Synced 1 logs for 127.0.0.2")), 25);
            // The first device's three punches (users 1, 2, 1) arrive first, then the single punch
            // from the second terminal, each tagged with its own device's IP.
            Assert.Equal(new[] { ("1", "127.0.0.1"), ("2", "127.0.0.1"), ("1", "127.0.0.1"), ("9", "127.0.0.2") },
                backend.Data.GetProperty("received_logs").EnumerateArray().Select(l => (l.GetProperty("user_id").GetString(), l.GetProperty("device_ip").GetString())));
        }

        [Fact]
        public void PolledCommandsRunOnTheTerminalAndAreReported()
        {
            Terminal();
            // Thirteen commands, including the unknown "dance", which must be reported as failed
            // and not skipped.
            var backend = StartBackend("{\"api_key\":\"agent-key\"," + OneDevice + "," + Commands("reboot", "shutdown", "voice_test", "clear_admins", "disable_device", "enable_device",
                "sync_time", "get_info", "fetch_templates_from_device", "push_templates_to_device", "clear_logs", "dance", "force_sync")
                + ",\"users\":[{\"enroll_number\":\"3\",\"name\":\"Cara\",\"role\":0,\"card_number\":\"1003\"}],\"templates\":[{\"user_id\":\"3\",\"finger_index\":6,\"template_data\":\"T3\"}]}");
            Settings(autoSync: true, backendUrl: backend.Url, devices: Device(4999));
            var w = Open();

            // Waits up to 20 seconds for all thirteen results.
            Eventually(() => Results(backend).Count == 13, 20);
            var results = Results(backend);
            Assert.Equal(("completed", "Device Restarting..."), results["reboot"]);
            Assert.Equal(("completed", "Device Shutting Down..."), results["shutdown"]);
            Assert.Equal(("completed", "Voice Played"), results["voice_test"]);
            Assert.Equal(("completed", "Admins Cleared"), results["clear_admins"]);
            Assert.Equal(("completed", "Device Disabled"), results["disable_device"]);
            Assert.Equal(("completed", "Device Enabled"), results["enable_device"]);
            Assert.Equal(("completed", "Time Synced"), results["sync_time"]);
            // get_info reports the terminal's firmware and serial number as a JSON string.
            Assert.Equal(("completed", "{\"Firmware\":\"Ver 6.60\",\"SerialNumber\":\"SN1\"}"), results["get_info"]);
            Assert.Equal(("completed", "Synced 1 templates to Cloud"), results["fetch_templates_from_device"]);
            Assert.Equal(("completed", "Restored 1 users and 2 templates."), results["push_templates_to_device"]);
            Assert.Equal(("completed", "Logs Cleared"), results["clear_logs"]);
            Assert.Equal(("failed", "Unknown Command"), results["dance"]);
            Assert.Equal(("completed", "Sync Triggered"), results["force_sync"]);

            // force_sync's data sync, which disables the terminal while it reads, is over.
            Eventually(() => w.LogLines.Any(l => l.EndsWith("No new logs for 127.0.0.1")));
            var terminal = ReadTerminal();
            // User 3 comes from the backend's user list, and its role 0 becomes privilege 0 on the
            // terminal.
            Assert.Equal(new[] { ("1", 0), ("2", 0), ("3", 0) }, terminal.Users.Select(u => (u.EnrollNumber, u.Privilege)));
            // T1 was already on the terminal and T3 was pushed from the backend's templates.
            Assert.Equal(new[] { ("1", 3, "T1"), ("3", 6, "T3") }, terminal.Templates.Select(t => (t.EnrollNumber, t.FingerIndex, t.Data)).OrderBy(t => t.Item1));
            // clear_logs left no punches, and the data sync that followed re-enabled the terminal.
            Assert.Empty(terminal.Punches);
            Assert.True(terminal.Enabled);
            // sync_time set the terminal clock to the agent's current time, within the last
            // minute.
            Assert.InRange(terminal.Clock, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // fetch_templates_from_device uploaded the terminal's T1 template to the backend.
            Assert.Contains(backend.Data.GetProperty("templates").EnumerateArray(), t => t.GetProperty("user_id").GetString() == "1" && t.GetProperty("template_data").GetString() == "T1");
            Assert.Equal("127.0.0.1", Assert.Single(new ConfigService().CurrentConfig.Devices).IpAddress);
        }

        [Fact]
        public void CommandsWithNoDeviceReachableAreReportedFailed()
        {
            // With an empty device list, a command has no device to run on.
            var backend = StartBackend("{\"api_key\":\"agent-key\",\"devices\":[]," + Commands("voice_test") + "}");
            Settings(autoSync: true, backendUrl: backend.Url);
            Open();
            Eventually(() => Results(backend).Count == 1);
            Assert.Equal(("failed", "No devices configured"), Results(backend)["voice_test"]);

            // The rewritten backend.json has no command_results, so the count returns to one only
            // when sync_time's result arrives. Port 4999 has no terminal behind it, so the
            // connection fails.
            BackendServer.Save("backend.json", "{\"api_key\":\"agent-key\"," + OneDevice.Replace("4370", "4999") + "," + Commands("sync_time") + "}");
            Eventually(() => Results(backend).Count == 1 && Results(backend).ContainsKey("sync_time"));
            Assert.Equal(("failed", "Could not connect"), Results(backend)["sync_time"]);
        }

        [Fact]
        public void SavingSettingsWithAutoSyncOffEndsCommandPolling()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\"}");
            Settings(autoSync: true, backendUrl: backend.Url);
            var w = Open();

            w.Run(() => w.Field<CheckBox>("_chkAutoSync").Checked = false);
            w.Click("Save Settings", wait: false);
            w.Answer("Saved", DialogResult.OK);
            BackendServer.Save("backend.json", "{\"api_key\":\"agent-key\"," + Commands("voice_test") + "}");
            // Seven seconds is longer than the 5 s polling interval, so a poller still running
            // would have reported voice_test.
            Thread.Sleep(7000);
            Assert.Empty(Results(backend));
        }

        [Fact]
        public async Task PushedPunchesCarryTheirModesAndTheFirstDevice()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\"}");
            var result = await Client(backend).PushLogsAsync(new List<AttendanceLog>
            {
                new() { EnrollNumber = "5", InOutMode = 1, VerifyMode = 15, Time = new DateTime(2026, 3, 4, 14, 5, 9) }
            });

            Assert.True(result!.success);
            Assert.Equal(1, result.total_received);
            var sent = backend.Data.GetProperty("received_logs")[0];
            // The time is sent as "yyyy-MM-dd HH:mm:ss", InOutMode becomes status, and device_ip
            // comes from the configured device.
            Assert.Equal("{\"user_id\":\"5\",\"timestamp\":\"2026-03-04 14:05:09\",\"status\":1,\"verify_mode\":15,\"device_ip\":\"10.0.0.4\"}", JsonSerializer.Serialize(sent));
        }

        [Fact]
        public async Task PushUsersSendsThemToSyncUsers()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\"}");
            Assert.True(await Client(backend).PushUsersAsync(new List<UserInfo> { new() { EnrollNumber = "9", Name = "Dee", Privilege = 14, CardNumber = "77" } }));
            // Privilege is sent as role, and the device's IP and id go with the user list.
            Assert.Equal("{\"device_ip\":\"10.0.0.4\",\"device_id\":4,\"users\":[{\"enroll_number\":\"9\",\"name\":\"Dee\",\"role\":14,\"card_number\":\"77\"}]}",
                JsonSerializer.Serialize(backend.Data.GetProperty("synced_users")));
        }

        [Fact]
        public async Task AWrongKeyThrowsForConfigAndPunchesAndFailsTheRest()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\"}");
            var client = Client(backend, "wrong");

            // Only FetchConfigAsync and PushLogsAsync throw, and both prefix their message with
            // "Network Error:". Every other call below signals the refusal with false or null.
            Assert.StartsWith("Network Error: Failed to fetch config. Status: Unauthorized", (await Assert.ThrowsAsync<Exception>(() => client.FetchConfigAsync())).Message);
            Assert.Equal("Network Error: Error: Unauthorized", (await Assert.ThrowsAsync<Exception>(() => client.PushLogsAsync(new List<AttendanceLog>()))).Message);
            Assert.False(await client.UpdateCommandStatusAsync(1, "completed"));
            Assert.False(await client.PushSystemLogsAsync(new List<SystemLog> { new() }));
            Assert.False(await client.PushUsersAsync(new List<UserInfo>()));
            Assert.False(await client.UploadTemplatesAsync("10.0.0.4", new List<object>()));
            Assert.Null(await client.FetchTemplatesAsync());
            Assert.Null(await client.FetchUsersAsync());
        }
    }
}
