/*
 * The services under the jobs: the terminal's clock (shared/JOBS.md 14), the punch store's
 * duplicate rules, and user calls with no terminal connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;
using ZkSyncAgent.Models;
using ZkSyncAgent.Services;

namespace ZkSyncAgent.Tests
{
    public class ServiceTests : InFolder
    {
        [Fact]
        public void GetDeviceTimeReadsTheTerminalsClock()
        {
            var terminal = Terminal();
            var device = new ZkDeviceManager();
            Assert.Null(device.GetDeviceTime());

            Assert.True(device.Connect(TerminalIp, 4370));
            Assert.Equal(terminal.Clock, device.GetDeviceTime());
        }

        [Fact]
        public void StoreDropsDuplicatesInItsFileAndWithinABatch()
        {
            var punch = new AttendanceLog { EnrollNumber = "1", Time = new DateTime(2026, 5, 1, 8, 0, 0) };
            File.WriteAllText("attendance_logs.json", JsonSerializer.Serialize(new[] { punch, punch }));
            var storage = new StorageService();

            Assert.Single(storage.GetLogs());
            Assert.Single(JsonSerializer.Deserialize<List<AttendanceLog>>(File.ReadAllText("attendance_logs.json"))!);

            var later = new AttendanceLog { EnrollNumber = "1", Time = punch.Time.AddMinutes(1) };
            storage.SaveLogs(new List<AttendanceLog> { later, later, punch });
            Assert.Equal(2, storage.GetLogs().Count);
        }

        [Fact]
        public void UserCallsWithNoConnectionDoNothing()
        {
            Terminal();
            var before = File.ReadAllText("zkdevice-127.0.0.1-4370.json");
            var users = new ZkUserManager(new ZkDeviceManager());

            Assert.Empty(users.GetAllUsers());
            Assert.False(users.DeleteUser("1"));
            Assert.False(users.SetUserInfo(new UserInfo { EnrollNumber = "1", Name = "X" }));
            Assert.Equal(before, File.ReadAllText("zkdevice-127.0.0.1-4370.json"));
        }
    }
}
