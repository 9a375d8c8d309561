/*
 * The window's jobs, driven through MainForm as Program.Main starts it, with the terminal stand-in
 * and, where the job needs it, the backend stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;
using ZkSyncAgent.Models;
using ZkSyncAgent.Services;

namespace ZkSyncAgent.Tests
{
    public class WindowTests : InFolder
    {
        /// <summary>
        /// Reads appsettings.json on each access, so assertions see what the window last wrote to
        /// disk, not an in-memory copy.
        /// </summary>
        private static AppSettings Saved => JsonSerializer.Deserialize<AppSettings>(File.ReadAllText("appsettings.json"))!;

        private static List<string> Column(DataGridView grid, string name)
            => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[name].Value?.ToString() ?? "").ToList();

        private DataGridView Grid(Window w, string field) => w.Field<DataGridView>(field);

        /// <summary>
        /// Selecting a row before clicking Test Connection decides which device the window connects
        /// to.
        /// </summary>
        private void Connect(Window w, int row = 0)
        {
            w.Run(() => Grid(w, "_gridDevices").Rows[row].Selected = true);
            w.Click("Test Connection");
        }

        [Fact]
        public void StartMigratesOldSettingsAndStartsApiAndSync()
        {
            var port = FreePort();
            // The file uses the old flat DefaultDeviceIp/DefaultDevicePort form with no Devices
            // list, and it has a free AgentPort so the API server can bind.
            File.WriteAllText("appsettings.json", $"{{\"AgentPort\":{port},\"ApiKey\":\"k1\",\"BackendUrl\":\"http://127.0.0.1:9\",\"DefaultDeviceIp\":\"127.0.0.1\",\"DefaultDevicePort\":4370}}");

            var w = Open();

            Assert.Equal(5, w.Run(() => w.Field<TabControl>("_tabControl").TabPages.Count));
            // Migration turned the old fields into one device named "Default Device" and saved it
            // back to the file.
            var device = Assert.Single(Saved.Devices);
            Assert.Equal(("Default Device", "127.0.0.1", 4370), (device.Name, device.IpAddress, device.Port));
            Assert.Equal(new[] { "Default Device" }, w.Run(() => Column(Grid(w, "_gridDevices"), "Name")));
            Assert.Equal($"API Server: Running (http://*:{port}/) [Key: k1]", w.Run(() => w.Field<Label>("_lblApiStatus").Text));
            Assert.True(w.Run(() => w.Field<Timer>("_logSyncTimer").Enabled));
            // The old file sets no intervals, so the log shows the defaults of 15 minutes and 5
            // seconds.
            Assert.Contains(w.LogLines, l => l.EndsWith("Auto-Sync started. Data Sync: 15 mins. Command Polling: 5s."));
            Assert.Contains(w.LogLines, l => l.EndsWith("Application Started."));
        }

        [Fact]
        public void AddAndRemoveDevices()
        {
            Settings();
            var w = Open();

            w.Click("Add Device", wait: false);
            // The first device gets the name "Device 1" and the default port 4370.
            w.Answer("Add Device", DialogResult.OK, "10.1.2.3");
            w.Click("Add Device", wait: false);
            // An empty IP is accepted by the dialog but adds nothing, so only one device is saved.
            w.Answer("Add Device", DialogResult.OK, "");

            var device = Assert.Single(Saved.Devices);
            Assert.Equal(("Device 1", "10.1.2.3", 4370), (device.Name, device.IpAddress, device.Port));
            Assert.Equal(new[] { "10.1.2.3" }, w.Run(() => Column(Grid(w, "_gridDevices"), "Ip")));

            w.Run(() => Grid(w, "_gridDevices").Rows[0].Selected = true);
            w.Click("Remove Device");
            Assert.Empty(Saved.Devices);
            Assert.Equal(0, w.Run(() => Grid(w, "_gridDevices").Rows.Count));
        }

        [Fact]
        public void TestConnectionMarksOnlineOrOfflineAndAsksForARow()
        {
            Terminal();
            Settings(devices: new[] { Device(), Device(4371) });
            var w = Open();

            w.Run(() => Grid(w, "_gridDevices").ClearSelection());
            w.Click("Test Connection", wait: false);
            // With no row selected, the click only shows a prompt and connects nothing.
            Assert.Contains("Please select a device from the list.", w.Answer("", DialogResult.OK));

            Connect(w);
            Assert.Equal("Online", w.Run(() => Column(Grid(w, "_gridDevices"), "Status")[0]));
            Assert.True(w.Field<ZkDeviceManager>("_deviceManager").IsConnected);
            Assert.True(w.Run(() => w.Field<Button>("_btnRefreshUsers").Enabled && w.Field<Button>("_btnDeleteUser").Enabled));
            Eventually(() => w.Run(() => w.Field<Label>("_lblStatsUsers").Text) == "2");

            // The second row points to port 4371, where no terminal listens.
            Connect(w, 1);
            Assert.Equal("Offline", w.Run(() => Column(Grid(w, "_gridDevices"), "Status")[1]));
            Assert.False(w.Run(() => w.Field<Button>("_btnRefreshUsers").Enabled));
            // After the failed attempt the user buttons are disabled, yet IsConnected stays true.
            Assert.True(w.Field<ZkDeviceManager>("_deviceManager").IsConnected);
        }

        [Fact]
        public void DownloadLogsStoresPunchesOnce()
        {
            Terminal();
            Settings(devices: Device());
            var w = Open();
            Connect(w);

            w.Click("Download Logs (All Devices)");
            // The second download finds the same three punches, and the store keeps none of them
            // twice.
            w.Click("Download Logs (All Devices)");

            Assert.Equal(3, new StorageService().GetLogs().Count);
            Assert.Equal(3, w.Run(() => Grid(w, "_gridAttendance").Rows.Count));
            Eventually(() => w.Run(() => w.Field<Label>("_lblStatsLogs").Text) == "3");
        }

        [Fact]
        public void AttendanceHistoryShowsNewestFirstAndClears()
        {
            new StorageService().SaveLogs(new List<AttendanceLog>
            {
                new() { EnrollNumber = "1", Time = new DateTime(2026, 1, 5, 8, 0, 0) },
                new() { EnrollNumber = "2", Time = new DateTime(2000, 1, 1) },
                new() { EnrollNumber = "3", Time = new DateTime(2026, 1, 5, 9, 0, 0) }
            });
            Settings();
            var w = Open();

            w.Click("Reload History");
            // The history is sorted newest first and the year-2000 punch is left out.
            Assert.Equal(new[] { "3", "1" }, w.Run(() => Column(Grid(w, "_gridAttendance"), "EnrollNumber")));

            w.Click("Clear History", wait: false);
            // Answering No keeps all three stored punches, including the hidden one.
            w.Answer("Confirm", DialogResult.No);
            Assert.Equal(3, new StorageService().GetLogs().Count);

            w.Click("Clear History", wait: false);
            w.Answer("Confirm", DialogResult.Yes);
            Assert.Empty(new StorageService().GetLogs());
        }

        [Fact]
        public void UsersListDeleteAndEditReachTheTerminal()
        {
            Terminal();
            Settings(devices: Device());
            var w = Open();
            Connect(w);
            var grid = Grid(w, "_gridUsers");

            w.Click("Refresh Users");
            Eventually(() => w.Run(() => Column(grid, "Name").SequenceEqual(new[] { "Ann", "Ben" })));

            // Row 1 is Ben, the second user, so only user 1 remains on the terminal afterwards.
            w.Run(() => grid.Rows[1].Selected = true);
            w.Click("Delete Selected", wait: false);
            w.Answer("Confirm", DialogResult.Yes);
            Eventually(() => w.Run(() => grid.Rows.Count) == 1);
            Assert.Equal(new[] { "1" }, ReadTerminal().Users.Select(u => u.EnrollNumber));

            w.Run(() => grid.Rows[0].Cells[0].Selected = true);
            // OnCellDoubleClick is protected, so it is called by reflection. BeginInvoke queues it
            // on the UI thread, which keeps the modal edit dialog from blocking the test.
            w.Form.BeginInvoke(new Action(() => typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) })));
            var edit = w.Dialog("Edit User: 1");
            w.Run(() =>
            {
                // Going by the assertions below, the second and third text boxes set the name and
                // the password.
                var boxes = w.Controls(edit).OfType<TextBox>().ToList();
                boxes[1].Text = "Anna";
                boxes[2].Text = "77";
                // Index 2 in the role list saves privilege 14.
                w.Controls(edit).OfType<ComboBox>().Single().SelectedIndex = 2;
                w.Controls(edit).OfType<CheckBox>().Single().Checked = false;
                w.Controls(edit).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            Eventually(() => w.LogLines.Any(l => l.EndsWith("User Anna updated successfully.")));
            var user = ReadTerminal().Users.Single();
            // The card number 1001 was not edited and stays as the terminal had it.
            Assert.Equal(("Anna", "77", 14, false, "1001"), (user.Name, user.Password, user.Privilege, user.Enabled, user.CardNumber));
        }

        [Fact]
        public void SystemLogsShowNewestFirstClearAndReachTheBackend()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\"}");
            Settings(backendUrl: backend.Url);
            var w = Open();

            w.Click("Reload History");
            // LogLines[0] is the newest entry.
            Assert.EndsWith("Loaded 0 historical logs.", w.LogLines[0]);
            w.Click("Clear Logs");
            Assert.Empty(w.LogLines);

            // Shortening the timer to 200 ms makes the log push happen within the wait. The
            // message was cleared from the view, yet it still reaches the backend.
            w.Run(() => w.Field<Timer>("_logSyncTimer").Interval = 200);
            Eventually(() => backend.Data.TryGetProperty("system_logs", out var logs)
                && logs.EnumerateArray().Any(l => l.GetProperty("message").GetString() == "Loaded 0 historical logs." && l.GetProperty("level").GetString() == "info"));
        }

        [Fact]
        public void SaveSettingsStoresValuesOrRefusesBadNumbers()
        {
            var before = Settings();
            var w = Open();
            void Type(string field, string text) => w.Run(() => w.Field<TextBox>(field).Text = text);

            Type("_txtSyncInterval", "ten");
            w.Click("Save Settings", wait: false);
            // A non-numeric interval shows the error and leaves the saved file unchanged.
            Assert.Contains("Invalid Number Format.", w.Answer("Error", DialogResult.OK));
            Assert.Equal(before.SyncIntervalMinutes, Saved.SyncIntervalMinutes);

            Type("_txtAgentPort", "9123");
            Type("_txtBackendUrl", "http://127.0.0.1:8");
            Type("_txtApiKey", "new-key");
            Type("_txtSyncInterval", "5");
            w.Run(() => w.Field<CheckBox>("_chkAutoSync").Checked = true);
            w.Click("Save Settings", wait: false);
            w.Answer("Saved", DialogResult.OK);

            var saved = Saved;
            Assert.Equal((9123, "http://127.0.0.1:8", "new-key", 5, true), (saved.AgentPort, saved.BackendUrl, saved.ApiKey, saved.SyncIntervalMinutes, saved.AutoSyncEnabled));
            // Newest entry first: saving stops the running auto-sync, then starts it again with
            // the new 5-minute interval.
            Assert.EndsWith("Auto-Sync started. Data Sync: 5 mins. Command Polling: 5s.", w.LogLines[0]);
            Assert.EndsWith("Auto-Sync stopped.", w.LogLines[1]);
        }

        [Fact]
        public void SyncConfigTakesTheBackendsDevicesOrShowsTheError()
        {
            var backend = StartBackend("{\"api_key\":\"agent-key\",\"devices\":[{\"id\":7,\"name\":\"Hall\",\"ipAddress\":\"127.0.0.1\",\"port\":4370},{\"id\":8,\"name\":\"Gym\",\"ipAddress\":\"127.0.0.2\",\"port\":4371}]}");
            // The local device on 4999 is the one the backend's list must replace.
            Settings(backendUrl: backend.Url, devices: Device(4999));
            var w = Open();

            w.Click("Sync Config", wait: false);
            w.Answer("Sync Complete", DialogResult.OK);
            Assert.Equal(new[] { "Hall", "Gym" }, w.Run(() => Column(Grid(w, "_gridDevices"), "Name")));
            // The backend's device ids are saved along with the addresses.
            Assert.Equal(new[] { (7, "127.0.0.1"), (8, "127.0.0.2") }, Saved.Devices.Select(d => (d.id, d.IpAddress)));

            // With the backend stopped, the sync fails, and the saved devices from the earlier
            // sync stay in place.
            backend.Dispose();
            w.Click("Sync Config", wait: false);
            Assert.Contains("Failed to connect to backend: Network Error:", w.Answer("Sync Error", DialogResult.OK));
            Assert.Equal(2, Saved.Devices.Count);
        }

        [Fact]
        public void ClearStatsResetsTheAttendanceCard()
        {
            Settings();
            var w = Open();
            // Sets the attendance card to a non-zero value so the reset to 0 can be seen.
            w.Run(() => w.Field<Label>("_lblStatsLogs").Text = "12");
            w.Click("Clear Stats");
            Assert.Equal("0", w.Run(() => w.Field<Label>("_lblStatsLogs").Text));
        }
    }
}
