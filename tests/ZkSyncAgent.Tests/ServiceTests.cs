/*
 * The services under the jobs: the terminal's clock, the punch store's duplicate rules and
 * unreadable file, the log download when the SDK throws, and user calls with no terminal connected.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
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
            // There is no session before Connect, so the time read gives null instead of a date.
            Assert.Null(device.GetDeviceTime());

            Assert.True(device.Connect(TerminalIp, 4370));
            Assert.Equal(terminal.Clock, device.GetDeviceTime());
        }

        [Fact]
        public void StoreDropsDuplicatesInItsFileAndWithinABatch()
        {
            var punch = new AttendanceLog { EnrollNumber = "1", Time = new DateTime(2026, 5, 1, 8, 0, 0) };
            // Both entries have the same enroll number and the same time, so the store must treat
            // them as one punch.
            File.WriteAllText("attendance_logs.json", JsonSerializer.Serialize(new[] { punch, punch }));
            var storage = new StorageService();

            // By the time GetLogs returns one entry, the file on disk has also been rewritten with
            // that single entry.
            Assert.Single(storage.GetLogs());
            Assert.Single(JsonSerializer.Deserialize<List<AttendanceLog>>(File.ReadAllText("attendance_logs.json"))!);

            var later = new AttendanceLog { EnrollNumber = "1", Time = punch.Time.AddMinutes(1) };
            // The punch one minute later is new, but its second copy and the punch already stored
            // are dropped, so 1 stored + 1 new = 2.
            storage.SaveLogs(new List<AttendanceLog> { later, later, punch });
            Assert.Equal(2, storage.GetLogs().Count);

            // A file it can't read is kept, not overwritten with the new punches alone.
            File.WriteAllText("attendance_logs.json", "[{\"EnrollNumber\":\"7\"");
            storage.SaveLogs(new List<AttendanceLog> { later });
            // The raw text is compared, not a parsed list, so the check proves the unreadable file
            // was left exactly as written.
            Assert.Equal("[{\"EnrollNumber\":\"7\"", File.ReadAllText("attendance_logs.json"));
        }

        [Fact]
        public void LogDownloadReEnablesTheTerminalWhenTheSdkThrows()
        {
            var sdk = new SdkFailingReads();
            var device = new ZkDeviceManager();
            // Setting the private SDK field by reflection works only because the manager calls it
            // late-bound, so every call reaches TryInvokeMember instead of a real SDK.
            typeof(ZkDeviceManager).GetField("_zkem", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(device, sdk);
            Assert.True(device.Connect(TerminalIp, 4370));

            // The COMException escapes DownloadAttendanceLogs, and the recorded flags show exactly
            // one disable before the read and one enable after the throw.
            Assert.Throws<COMException>(() => device.DownloadAttendanceLogs());
            Assert.Equal(new[] { false, true }, sdk.Enabled);
        }

        /// <summary>An SDK object whose log read throws, as a COM call does when the terminal fails.</summary>
        private sealed class SdkFailingReads : DynamicObject
        {
            /// <summary>
            /// Holds the flag passed in each EnableDevice call, in call order.
            /// </summary>
            public readonly List<bool> Enabled = new();

            /// <summary>
            /// Answers true to every member except the log read, which lets Connect and the enable
            /// calls succeed; the enable flag is taken from the second argument.
            /// </summary>
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                if (binder.Name == "ReadGeneralLogData") throw new COMException("read failed");
                if (binder.Name == "EnableDevice") Enabled.Add((bool)args[1]);
                result = true;
                return true;
            }
        }

        [Fact]
        public void UserCallsWithNoConnectionDoNothing()
        {
            Terminal();
            var before = File.ReadAllText("zkdevice-127.0.0.1-4370.json");
            // This manager never calls Connect, so every user call below runs without a session.
            var users = new ZkUserManager(new ZkDeviceManager());

            Assert.Empty(users.GetAllUsers());
            Assert.False(users.DeleteUser("1"));
            Assert.False(users.SetUserInfo(new UserInfo { EnrollNumber = "1", Name = "X" }));
            Assert.Equal(before, File.ReadAllText("zkdevice-127.0.0.1-4370.json"));
        }
    }
}
