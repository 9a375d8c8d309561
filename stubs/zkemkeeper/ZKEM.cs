/*
 * STAND-IN for the attendance terminal and its SDK class (ProgID zkemkeeper.ZKEM), for machines
 * with no COM and no terminal. It is not the vendor's SDK: it holds only the members that
 * ZkSyncAgent calls, with the same ref/out forms. The terminal's memory is a JSON file in the
 * working directory named from the address given to Connect_Net, e.g. zkdevice-127.0.0.1-4370.json;
 * Connect_Net succeeds only when that file exists, and every change is written back to it at once.
 * The machine number arguments are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace zkemkeeper
{
    public class TerminalUser
    {
        public string EnrollNumber { get; set; } = "";
        public string Name { get; set; } = "";
        public string Password { get; set; } = "";
        public int Privilege { get; set; }
        public bool Enabled { get; set; } = true;
        public string CardNumber { get; set; } = "";
    }

    public class TerminalTemplate
    {
        public string EnrollNumber { get; set; } = "";
        public int FingerIndex { get; set; }
        public int Flag { get; set; } = 1;
        public string Data { get; set; } = "";
    }

    public class TerminalPunch
    {
        public string EnrollNumber { get; set; } = "";
        public int VerifyMode { get; set; } = 1;
        public int InOutMode { get; set; }
        public DateTime Time { get; set; }
        public int WorkCode { get; set; }
    }

    /// <summary>What the terminal file holds.</summary>
    public class TerminalMemory
    {
        public List<TerminalUser> Users { get; set; } = new();
        public List<TerminalTemplate> Templates { get; set; } = new();
        public List<TerminalPunch> Punches { get; set; } = new();
        public DateTime Clock { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Keys: Firmware, Platform, DeviceName, SerialNumber, OSVersion, MAC.</summary>
        public Dictionary<string, string> Info { get; set; } = new();
    }

    [ComVisible(true)]
    [ProgId("zkemkeeper.ZKEM")]
    public class ZKEM
    {
        private const int ErrorNotConnected = -1;
        private const int ErrorNoData = -100;
        private static readonly object FileLock = new();
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

        private string? _path;
        private int _lastError;
        private List<TerminalPunch>? _punchCursor;
        private List<TerminalUser>? _userCursor;
        private TerminalUser? _lastUser;
        private string _cardForNextUser = "";

        public bool Connect_Net(string ip, int port)
        {
            var path = $"zkdevice-{ip}-{port}.json";
            _path = File.Exists(path) ? path : null;
            _lastError = _path == null ? ErrorNotConnected : 0;
            return _path != null;
        }

        public void Disconnect() => _path = null;

        public void GetLastError(ref int errorCode) => errorCode = _lastError;

        /// <summary>Reads the file again, so changes made by another connection are seen.</summary>
        private TerminalMemory? Load()
        {
            if (_path == null) { _lastError = ErrorNotConnected; return null; }
            lock (FileLock) return JsonSerializer.Deserialize<TerminalMemory>(File.ReadAllText(_path), Json);
        }

        private bool Change(Func<TerminalMemory, bool> change)
        {
            lock (FileLock)
            {
                var memory = Load();
                if (memory == null || !change(memory)) return false;
                // Replaced whole, so that a reader never sees a half-written file.
                File.WriteAllText(_path + ".new", JsonSerializer.Serialize(memory, Json));
                File.Replace(_path + ".new", _path!, null);
                return true;
            }
        }

        public bool EnableDevice(int machineNumber, bool enabled) => Change(m => { m.Enabled = enabled; return true; });

        public bool RefreshData(int machineNumber) => Load() != null;

        public bool RestartDevice(int machineNumber) => Load() != null;

        public bool PowerOffDevice(int machineNumber) => Load() != null;

        public bool PlayVoiceByIndex(int index) => Load() != null;

        public bool ClearGLog(int machineNumber) => Change(m => { m.Punches.Clear(); return true; });

        public bool ClearAdministrators(int machineNumber) => Change(m => { m.Users.ForEach(u => u.Privilege = 0); return true; });

        public bool SetDeviceTime2(int machineNumber, int year, int month, int day, int hour, int minute, int second)
            => Change(m => { m.Clock = new DateTime(year, month, day, hour, minute, second); return true; });

        public bool GetDeviceTime(int machineNumber, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second)
        {
            var memory = Load();
            if (memory == null) return false;
            var c = memory.Clock;
            (year, month, day, hour, minute, second) = (c.Year, c.Month, c.Day, c.Hour, c.Minute, c.Second);
            return true;
        }

        /// <summary>Status 6 is the number of users; no other status is kept.</summary>
        public bool GetDeviceStatus(int machineNumber, int status, ref int value)
        {
            var memory = Load();
            if (memory == null || status != 6) return false;
            value = memory.Users.Count;
            return true;
        }

        private bool GetInfo(string key, ref string value)
        {
            var memory = Load();
            if (memory == null || !memory.Info.TryGetValue(key, out var found)) return false;
            value = found;
            return true;
        }

        public bool GetFirmwareVersion(int machineNumber, ref string version) => GetInfo("Firmware", ref version);
        public bool GetPlatform(int machineNumber, ref string platform) => GetInfo("Platform", ref platform);
        /// <summary>Only info 1, the device name, is kept.</summary>
        public bool GetDeviceStrInfo(int machineNumber, int info, ref string value) => info == 1 && GetInfo("DeviceName", ref value);
        public bool GetOSVersion(int machineNumber, ref string version) => GetInfo("OSVersion", ref version);
        public bool GetDeviceMAC(int machineNumber, ref string mac) => GetInfo("MAC", ref mac);

        public bool GetSerialNumber(int machineNumber, out string serial)
        {
            serial = "";
            return GetInfo("SerialNumber", ref serial);
        }

        // Punches: ReadGeneralLogData takes the stored punches, SSR_GetGeneralLogData hands out the next.
        public bool ReadGeneralLogData(int machineNumber)
        {
            _punchCursor = Load()?.Punches;
            if (_punchCursor?.Count == 0) _lastError = ErrorNoData;
            return _punchCursor?.Count > 0;
        }

        public bool SSR_GetGeneralLogData(int machineNumber, out string enrollNumber, out int verifyMode, out int inOutMode,
            out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
        {
            var p = _punchCursor?.FirstOrDefault();
            enrollNumber = p?.EnrollNumber ?? "";
            verifyMode = p?.VerifyMode ?? 0;
            inOutMode = p?.InOutMode ?? 0;
            var t = p?.Time ?? default;
            (year, month, day, hour, minute, second) = (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
            if (p == null) return false;
            workCode = p.WorkCode;
            _punchCursor!.RemoveAt(0);
            return true;
        }

        // Users: ReadAllUserID takes the stored users, SSR_GetAllUserInfo hands out the next, and
        // GetStrCardNumber gives the card of the user handed out last.
        public bool ReadAllUserID(int machineNumber)
        {
            _userCursor = Load()?.Users;
            return _userCursor != null;
        }

        public bool ReadAllTemplate(int machineNumber) => Load() != null;

        public bool SSR_GetAllUserInfo(int machineNumber, out string enrollNumber, out string name, out string password, out int privilege, out bool enabled)
        {
            _lastUser = _userCursor?.FirstOrDefault();
            enrollNumber = _lastUser?.EnrollNumber ?? "";
            name = _lastUser?.Name ?? "";
            password = _lastUser?.Password ?? "";
            privilege = _lastUser?.Privilege ?? 0;
            enabled = _lastUser?.Enabled ?? false;
            if (_lastUser == null) return false;
            _userCursor!.RemoveAt(0);
            return true;
        }

        public bool GetStrCardNumber(out string cardNumber)
        {
            cardNumber = _lastUser?.CardNumber ?? "";
            return _lastUser != null;
        }

        /// <summary>Removes the user with all their templates.</summary>
        public bool SSR_DeleteEnrollData(int machineNumber, string enrollNumber, int backupNumber)
            => Change(m =>
            {
                m.Templates.RemoveAll(t => t.EnrollNumber == enrollNumber);
                return m.Users.RemoveAll(u => u.EnrollNumber == enrollNumber) > 0;
            });

        /// <summary>Holds the card number that the next SSR_SetUserInfo writes with its user.</summary>
        public bool SetStrCardNumber(string cardNumber)
        {
            _cardForNextUser = cardNumber;
            return true;
        }

        /// <summary>
        /// Writes the user, adding them when the terminal does not know them yet, with the card
        /// number set before it, or none.
        /// </summary>
        public bool SSR_SetUserInfo(int machineNumber, string enrollNumber, string name, string password, int privilege, bool enabled)
        {
            var card = _cardForNextUser;
            _cardForNextUser = "";
            return Change(m =>
            {
                var user = m.Users.FirstOrDefault(u => u.EnrollNumber == enrollNumber);
                if (user == null) m.Users.Add(user = new TerminalUser { EnrollNumber = enrollNumber });
                (user.Name, user.Password, user.Privilege, user.Enabled, user.CardNumber) = (name, password, privilege, enabled, card);
                return true;
            });
        }

        public bool GetUserTmpExStr(int machineNumber, string enrollNumber, int fingerIndex, out int flag, out string templateData, out int templateLength)
        {
            var found = Load()?.Templates.FirstOrDefault(t => t.EnrollNumber == enrollNumber && t.FingerIndex == fingerIndex);
            flag = found?.Flag ?? 0;
            templateData = found?.Data ?? "";
            templateLength = templateData.Length;
            return found != null;
        }

        /// <summary>Stores the finger's template for a user the terminal knows, replacing an older one.</summary>
        public bool SetUserTmpExStr(int machineNumber, string enrollNumber, int fingerIndex, int flag, string templateData)
            => Change(m =>
            {
                if (!m.Users.Any(u => u.EnrollNumber == enrollNumber)) return false;
                m.Templates.RemoveAll(t => t.EnrollNumber == enrollNumber && t.FingerIndex == fingerIndex);
                m.Templates.Add(new TerminalTemplate { EnrollNumber = enrollNumber, FingerIndex = fingerIndex, Flag = flag, Data = templateData });
                return true;
            });
    }
}
