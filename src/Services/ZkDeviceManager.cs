/*
 * Wraps one late-bound zkemkeeper COM object so the agent can drive a single time-clock terminal
 * through plain C# calls. The constructor creates the COM object from its ProgID. Connect sets a
 * connected flag that every other operation checks first, and Disconnect clears it. When not
 * connected, each operation returns a neutral value (false, 0, null or an empty collection)
 * without calling the SDK. Log download disables the terminal, reads its buffered punches into
 * AttendanceLog objects, then enables it again.
 */
using System;
using System.Collections.Generic;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    public class ZkDeviceManager
    {
        // COM Object references
        private dynamic _zkem;
        /// <summary>
        /// Only Connect sets this to true and only Disconnect sets it to false; every other method
        /// uses it as its gate.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// Hands out the raw COM object, so callers can make SDK calls that skip the connection
        /// check.
        /// </summary>
        public dynamic ZkemClient => _zkem;
        public bool IsConnected => _isConnected;
        /// <summary>
        /// The address of the last Connect that succeeded, so callers can tell which device an
        /// open connection is to.
        /// </summary>
        public string ConnectedIp { get; private set; } = "";
        public int ConnectedPort { get; private set; }

        public ZkDeviceManager()
        {
            // Use dynamic to avoid explicit interop assembly references
            // ProgID often used by ZKTeco SDKs; Mono has no COM, so there a .NET class of that name stands in
            Type type = Type.GetType("Mono.Runtime") != null ? Type.GetType("zkemkeeper.ZKEM, zkemkeeper") : Type.GetTypeFromProgID("zkemkeeper.ZKEM");
            // GetTypeFromProgID returns null when the ProgID is not registered, so construction
            // fails at once instead of yielding a manager that can never connect.
            if (type == null)
            {
                throw new Exception("zkemkeeper.ZKEM not found. Please run Register_SDK.bat as Administrator.");
            }
            _zkem = Activator.CreateInstance(type);
        }

        public bool Connect(string ip, int port)
        {
            Console.WriteLine($"Attempting to connect to {ip}:{port}...");
            try
            {
                // zkem.Connect_Net(ip, port) returns bool
                _isConnected = _zkem.Connect_Net(ip, port);
                
                if (_isConnected)
                {
                    ConnectedIp = ip;
                    ConnectedPort = port;
                    Console.WriteLine("Connection Successful!");
                    return true;
                }
                else
                {
                    // GetLastError writes the SDK's code for the failed call into the ref
                    // argument; the code is only logged, and the caller still just gets false.
                    int idwErrorCode = 0;
                    _zkem.GetLastError(ref idwErrorCode);
                    Console.WriteLine($"Connection Failed. Error Code: {idwErrorCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If Connect_Net throws, the assignment never runs, so _isConnected keeps whatever
                // value it had before this call.
                Console.WriteLine("Connect Exception: " + ex.Message);
                return false;
            }
        }

        public void Disconnect()
        {
            // When not connected this does nothing, so calling it twice is harmless.
            if (_isConnected)
            {
                _zkem.Disconnect();
                _isConnected = false;
                Console.WriteLine("Disconnected from device.");
            }
        }

        public void GetDeviceInfo()
        {
            if (!_isConnected) 
            {
                Console.WriteLine("Cannot get device info: Not Connected.");
                return;
            }

            try
            {
                Console.WriteLine("Fetching Device Info...");
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error getting info: " + ex.Message);
            }
        }

        public List<AttendanceLog> DownloadAttendanceLogs()
        {
            var logs = new List<AttendanceLog>();
            if (!_isConnected) return logs;

            Console.WriteLine("Reading attendance logs...");
            
            string tmpEnrollNumber = "";
            // Each SSR_GetGeneralLogData call overwrites these locals, and each loop pass copies
            // them into a new AttendanceLog before the next read.
            int verifyMode = 0, inOutMode = 0, year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0, workCode = 0;

            // Disable device to prevent user interference
            _zkem.EnableDevice(1, false);

            try
            {
                // ReadGeneralLogData fills the buffer, SSR_GetGeneralLogData then acts as a cursor
                if (_zkem.ReadGeneralLogData(1))
                {
                    // The finally below re-enables the device whether the read succeeded, failed or
                    // threw.
                    try
                    {
                        // The loop stops when the call returns false. An exception from the SDK, or
                        // from DateTime on out-of-range fields, also ends it, and the records added so
                        // far are still returned.
                        while (_zkem.SSR_GetGeneralLogData(1, out tmpEnrollNumber, out verifyMode, out inOutMode, out year, out month, out day, out hour, out minute, out second, ref workCode))
                        {
                            logs.Add(new AttendanceLog
                            {
                                EnrollNumber = tmpEnrollNumber,
                                VerifyMode = verifyMode,
                                InOutMode = inOutMode,
                                Time = new DateTime(year, month, day, hour, minute, second),
                                WorkCode = workCode
                            });
                        }
                    }
                    catch
                    {
                        Console.WriteLine("SSR_GetGeneralLogData failed or finished.");
                    }
                }
                else 
                {
                     // A false ReadGeneralLogData yields an empty list; the error code is only logged.
                     int err = 0;
                     _zkem.GetLastError(ref err);
                     Console.WriteLine($"ReadGeneralLogData failed. Log might be empty or error: {err}");
                }
            }
            finally
            {
                // Re-enable device
                _zkem.EnableDevice(1, true);
            }
            
            Console.WriteLine($"Downloaded {logs.Count} logs.");
            return logs;
        }
        
        public int GetUserCount()
        {
             if (!_isConnected) return 0;
             
             // The bool from GetDeviceStatus is ignored, so a failed read returns 0, the same as a
             // device with no users.
             int userCount = 0;
             
             // Returns bool, ref value
             _zkem.GetDeviceStatus(1, 6, ref userCount);
             return userCount;
        }

        public bool RestartDevice()
        {
            if (!_isConnected) return false;
            return _zkem.RestartDevice(1);
        }

        public bool PowerOffDevice()
        {
            if (!_isConnected) return false;
            return _zkem.PowerOffDevice(1);
        }

        public bool ClearAttendanceLogs()
        {
            if (!_isConnected) return false;
            // Clear General Log Data
             if (_zkem.ClearGLog(1))
             {
                 // Success needs both steps: RefreshData runs only after ClearGLog returns true,
                 // and its result becomes the return value.
                 return _zkem.RefreshData(1); 
             }
             return false;
        }

        public bool PlayVoiceTest()
        {
             if (!_isConnected) return false;
             return _zkem.PlayVoiceByIndex(10); 
        }

        public Dictionary<string, string> GetDeviceInfoMap()
        {
            var info = new Dictionary<string, string>();
            if (!_isConnected) return info;

            try
            {
                string val = "";
                // val is reused for each query, and a key is added only when its call returns
                // true, so the map can hold any subset of the six keys. The empty catch keeps the
                // entries added before an exception.
                if (_zkem.GetFirmwareVersion(1, ref val)) info["Firmware"] = val;
                if (_zkem.GetPlatform(1, ref val)) info["Platform"] = val;
                if (_zkem.GetDeviceStrInfo(1, 1, ref val)) info["DeviceName"] = val;
                if (_zkem.GetSerialNumber(1, out val)) info["SerialNumber"] = val;
                if (_zkem.GetOSVersion(1, ref val)) info["OSVersion"] = val;
                if (_zkem.GetDeviceMAC(1, ref val)) info["MacAddress"] = val;
            }
            catch {}
            
            return info;
        }

        public bool SetDeviceTime(DateTime time)
        {
            // Only whole seconds are sent and Kind is not converted: for example, 09:15:30.750 is
            // sent as 9, 15, 30.
            if (!_isConnected) return false;
            // SetDeviceTime2(machineNumber, year, month, day, hour, minute, second)
            return _zkem.SetDeviceTime2(1, time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
        }
        
        public DateTime? GetDeviceTime()
        {
            if (!_isConnected) return null;
            int year = 0, month = 0, day = 0, hour = 0, min = 0, sec = 0;
            if (_zkem.GetDeviceTime(1, ref year, ref month, ref day, ref hour, ref min, ref sec))
            {
                // Returns null when GetDeviceTime reports failure; otherwise the six fields are
                // rebuilt into a DateTime with unspecified Kind.
                return new DateTime(year, month, day, hour, min, sec);
            }
            return null;
        }

        public bool EnableDevice(bool enable)
        {
            // This is the same SDK call the log download uses. Passing false leaves the terminal
            // disabled until this method is called again with true.
            if (!_isConnected) return false;
            // Returns bool
            return _zkem.EnableDevice(1, enable);
        }

        public bool ClearAdmins()
        {
             if (!_isConnected) return false;
             // ClearAdministrators(machineNumber)
             return _zkem.ClearAdministrators(1);
        }
    }
}
