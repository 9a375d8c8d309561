/*
 * Talks to the school server over HTTP. It fetches settings and pending commands, reports command
 * results, and pushes attendance punches, users and system logs. It also downloads users and
 * templates. Every call first rebuilds the shared client's headers from the current settings and
 * builds its URL from BackendUrl, so settings saved at runtime apply to the next request. Failures
 * are handled in two ways: config and log pushes rethrow as a "Network Error" exception, while the
 * other calls return false or null. The small classes at the end hold the server's JSON shapes,
 * which use snake_case property names.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    /// <summary>
    /// One HttpClient is shared by all calls, so the default headers set on it apply to every
    /// request this instance sends.
    /// </summary>
    public class AgentClient
    {
        private readonly HttpClient _httpClient;
        private readonly ConfigService _configService;

        public AgentClient(ConfigService configService)
        {
            _configService = configService;
            _httpClient = new HttpClient();
            // A request that gets no reply within 30 seconds is cancelled, and each method then
            // handles that like any other network failure.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        private void SetupHeaders()
        {
            // The headers are cleared before they are added, so repeated calls do not pile up
            // duplicate X-School-API-Key values, and a changed ApiKey replaces the old one.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("X-School-API-Key", _configService.CurrentConfig.ApiKey);
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        // Fetch Configuration and Pending Commands
        public async Task<ConfigResponse?> FetchConfigAsync()
        {
            SetupHeaders();
            var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/config";

            try
            {
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<ConfigResponse>();
                }
                
                var err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to fetch config. Status: {response.StatusCode}. Error: {err}");
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped here, including the status error thrown just above. A
                // rejected request therefore surfaces as "Network Error: Failed to fetch config.
                // Status: ...".
                throw new Exception($"Network Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports how a server command ended. It never throws: both a non-success status and a
        /// network failure come back as false.
        /// </summary>
        public async Task<bool> UpdateCommandStatusAsync(int commandId, string status, string result = "")
        {
            SetupHeaders();
            var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/command-status";

            // PostAsJsonAsync serializes with camelCase naming, which leaves these already
            // lowercase snake_case names unchanged on the wire.
            var payload = new
            {
                command_id = commandId,
                status = status,
                result = result
            };

            try
            {
                var response = await _httpClient.PostAsJsonAsync(url, payload);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        // Push raw logs to school server for parsing
        public async Task<SyncResult?> PushLogsAsync(List<AttendanceLog> logs, string? fromDeviceIp = null)
        {
            // Sends the given punches to the server and returns its parsed reply. Unlike the other
            // push methods, any failure here throws. Without the address of the device they came
            // from, they are sent as the first configured device's.
            SetupHeaders();
            var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/sync-logs";

            try
            {
                var deviceIp = fromDeviceIp ?? "0.0.0.0"; // Fallback
                if (fromDeviceIp == null && _configService.CurrentConfig.Devices.Count > 0)
                {
                    deviceIp = _configService.CurrentConfig.Devices[0].IpAddress;
                }

                // Each log becomes an entry whose timestamp uses 24-hour time with no zone, so a
                // punch at 2:05:09 PM is sent with the time part 14:05:09, in the Gregorian calendar
                // and with colons whatever the machine's culture. The status and verify_mode
                // fields carry the punch's InOutMode and VerifyMode.
                var payload = new
                {
                    device_ip = deviceIp,
                    logs = logs.ConvertAll(log => new
                    {
                        user_id = log.EnrollNumber,
                        timestamp = log.Time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                        status = log.InOutMode,
                        verify_mode = log.VerifyMode
                    })
                };

                var response = await _httpClient.PostAsJsonAsync(url, payload);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<SyncResult>();
                }
                // This exception is caught just below and rewrapped, so callers see "Network
                // Error: Error: <status>".
                throw new Exception($"Error: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                throw new Exception($"Network Error: {ex.Message}");
            }
        }

        public async Task<bool> PushSystemLogsAsync(List<SystemLog> logs)
        {
            SetupHeaders();
            var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/system-logs";
            try
            {
                // SystemLog's lowercase properties serialize exactly as level, message and
                // timestamp.
                var payload = new { logs = logs };
                var response = await _httpClient.PostAsJsonAsync(url, payload);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<bool> PushUsersAsync(List<UserInfo> users)
        {
            SetupHeaders();
            var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/sync-users";
            try
            {
                var deviceIp = "0.0.0.0";
                var deviceId = 0;
                if (_configService.CurrentConfig.Devices.Count > 0)
                {
                    deviceIp = _configService.CurrentConfig.Devices[0].IpAddress;
                    deviceId = _configService.CurrentConfig.Devices[0].id;
                }

                // Privilege is sent under the name role, and FetchUsersAsync reads it back from
                // the same name.
                var payload = new
                {
                    device_ip = deviceIp,
                    device_id = deviceId,
                    users = users.ConvertAll(u => new 
                    { 
                        enroll_number = u.EnrollNumber,
                        name = u.Name,
                        role = u.Privilege,
                        card_number = u.CardNumber
                    })
                };
                var response = await _httpClient.PostAsJsonAsync(url, payload);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// The template objects are serialized as given, and the result is only true or false, so
        /// callers learn nothing about why an upload failed.
        /// </summary>
        public async Task<bool> UploadTemplatesAsync(string deviceIp, List<object> templates)
        {
            SetupHeaders();
            try
            {
                var payload = new { device_ip = deviceIp, templates = templates };
                var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/templates/upload";
                var response = await _httpClient.PostAsJsonAsync(url, payload);
                return response.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null on a failed request, on a reply without a "templates" array, or on any
        /// exception. It returns a possibly empty list only when that array is present.
        /// </summary>
        public async Task<List<Dictionary<string, object>>?> FetchTemplatesAsync(List<string>? userIds = null)
        {
            SetupHeaders();
            try
            {
                var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/templates/download";
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    using var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonDocument>();
                    if (result != null && result.RootElement.TryGetProperty("templates", out var templates) && templates.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                         // Convert JsonElement array to List<Dictionary>
                         var jsonStr = templates.GetRawText();
                         // With System.Text.Json, the object values in these dictionaries come
                         // back as JsonElement instances rather than CLR strings or numbers, so
                         // callers must convert them.
                         var list = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonStr);
                         // Given user ids keep only those users' templates.
                         return userIds == null ? list : list?.FindAll(t => t.TryGetValue("user_id", out var id) && userIds.Contains(id?.ToString() ?? ""));
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Rebuilds UserInfo objects from the server's "users" array. It returns null under the
        /// same conditions as FetchTemplatesAsync.
        /// </summary>
        public async Task<List<UserInfo>?> FetchUsersAsync()
        {
            SetupHeaders();
            try
            {
                var url = _configService.CurrentConfig.BackendUrl.TrimEnd('/') + "/api/v1/agent/users/download";
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    using var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonDocument>();
                    if (result != null && result.RootElement.TryGetProperty("users", out var users) && users.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        var list = new List<UserInfo>();
                        foreach (var u in users.EnumerateArray())
                        {
                            // GetProperty throws when enroll_number is missing. That exception is
                            // caught below, so one bad entry makes the whole method return null.
                            // ToString returns the raw text of a number, so 105 becomes "105".
                            var enroll = u.GetProperty("enroll_number").ToString();
                            // Handle optional name/card
                            var name = u.TryGetProperty("name", out var n) ? n.ToString() : "";
                            // The role is read as text and then parsed. A value of 2 or "2" gives
                            // Privilege 2, while a missing role or a non-numeric one such as
                            // "admin" gives 0.
                            var role = u.TryGetProperty("role", out var r) ? r.ToString() : "0";
                            var card = u.TryGetProperty("card_number", out var c) ? c.ToString() : "";
                            
                            list.Add(new UserInfo 
                            { 
                                EnrollNumber = enroll, 
                                Name = name, 
                                Privilege = int.TryParse(role, out var p) ? p : 0,
                                CardNumber = card
                            });
                        }
                        return list;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
    }

    /// <summary>
    /// The reply of the config endpoint. Property names match the server's JSON keys, and the lists
    /// default to empty when a key is absent.
    /// </summary>
    public class ConfigResponse
    {
        public string school_name { get; set; } = "";
        public List<DeviceConfig> devices { get; set; } = new();
        public List<BiometricCommand> commands { get; set; } = new();
    }

    /// <summary>
    /// A pending server command. Its id is what UpdateCommandStatusAsync reports back, and payload
    /// stays untyped because its shape depends on the command.
    /// </summary>
    public class BiometricCommand
    {
        public int id { get; set; }
        public int? biometric_device_id { get; set; }
        public string command { get; set; } = "";
        public object? payload { get; set; }
    }

    /// <summary>
    /// The server's reply to PushLogsAsync.
    /// </summary>
    public class SyncResult
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int total_received { get; set; }
    }

    /// <summary>
    /// One agent log entry as PushSystemLogsAsync sends it. The timestamp is a string filled in by
    /// the caller, and level defaults to "info".
    /// </summary>
    public class SystemLog
    {
        public string level { get; set; } = "info";
        public string message { get; set; } = "";
        public string timestamp { get; set; } = "";
    }
}
