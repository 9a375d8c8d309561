/*
 * Runs two background activities that share one device manager and the in-memory config: a
 * timer-driven data sync that visits each configured device, downloads its attendance logs and
 * pushes them through the agent client, and a five-second loop, ended by Stop, that fetches the
 * device list and pending commands from the cloud. Each command becomes a delegate over the device
 * manager. A helper runs it on the current connection or on a one-off connection to the first
 * configured device, and the outcome is reported back by command id. Log lines go through the UI
 * control's Invoke, so the logger always runs on that control's thread. Both activities begin only
 * when Start is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    /// <summary>
    /// Owns the sync timer and starts the command polling loop; device access goes through the
    /// single shared ZkDeviceManager, except that the data sync opens a connection of its own to a
    /// device the shared one is not connected to.
    /// </summary>
    public class SyncService : IDisposable
    {
        /// <summary>
        /// Stays null until Start runs with auto-sync enabled, which is why Stop and Dispose use
        /// null-conditional calls.
        /// </summary>
        private System.Threading.Timer _timer;
        private readonly AgentClient _agentClient;
        private readonly ZkDeviceManager _deviceManager;
        private readonly ConfigService _configService;
        private readonly System.Windows.Forms.Control _uiControl;
        private readonly Action<string> _logger;
        /// <summary>
        /// Guard against overlapping data syncs. A timer tick or a force_sync that arrives while a
        /// run is in progress returns at once instead of running a second pass.
        /// </summary>
        private bool _isSyncing = false;
        private readonly object _syncLock = new object();
        /// <summary>
        /// Cancelled by Stop, which ends the command polling loop that Start launched with it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _pollingStop;

        public SyncService(AgentClient agentClient, ZkDeviceManager deviceManager, ConfigService configService, System.Windows.Forms.Control uiControl, Action<string> logger)
        {
            _agentClient = agentClient;
            _deviceManager = deviceManager;
            _configService = configService;
            _uiControl = uiControl;
            _logger = logger;
        }

        public void Start()
        {
            // When auto-sync is disabled, neither the timer nor the command polling loop is
            // started.
            if (!_configService.CurrentConfig.AutoSyncEnabled) return;

            // Minutes are converted to milliseconds, so 15 becomes 900000. A zero or negative
            // setting falls back to 15 minutes.
            int intervalMs = _configService.CurrentConfig.SyncIntervalMinutes * 60 * 1000;
            if (intervalMs <= 0) intervalMs = 15 * 60 * 1000;

            // The async lambda is effectively async void, so the timer does not wait for it. A
            // tick can fire while the previous sync is still running, and the _isSyncing check
            // absorbs it.
            _timer = new System.Threading.Timer(async (_) => 
            {
                await ExecuteDataSyncAsync();
            }, null, 10000, intervalMs); // First run after 10s, then every interval

            // Command Heartbeat Loop
            _pollingStop = new System.Threading.CancellationTokenSource();
            var stopToken = _pollingStop.Token;
            _ = Task.Run(async () => await CommandHeartbeatLoop(stopToken));

            // Integer division turns the interval back into whole minutes, so 900000 / 60000 logs
            // 15.
            _logger($"Auto-Sync started. Data Sync: {intervalMs/60000} mins. Command Polling: 5s.");
        }

        public void Stop()
        {
            // Setting the due time to Infinite halts further ticks but keeps the timer object.
            // Dispose still releases it.
            _timer?.Change(System.Threading.Timeout.Infinite, 0);
            // Ends the command polling loop after its current round, so a later Start runs one loop.
            _pollingStop?.Cancel();
            // Clears the guard so the first run after a later Start is not skipped.
            _isSyncing = false;
            _logger("Auto-Sync stopped.");
        }

        private async Task CommandHeartbeatLoop(System.Threading.CancellationToken stopToken)
        {
            // Polling continues until Stop cancels the token that Start launched this loop with.
            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    // Poll for commands
                    var response = await _agentClient.FetchConfigAsync();
                    // A null response skips the whole round. The device list and commands are then
                    // left as they were.
                    if (response != null)
                    {
                        if (response.devices != null)
                        {
                            // The server's device list replaces the local one wholesale and is
                            // persisted. Later data syncs and the fallback connection in
                            // ExecuteCommandOnDevice use the new list.
                            _configService.CurrentConfig.Devices = response.devices;
                            _configService.SaveConfig(_configService.CurrentConfig);
                        }

                        if (response.commands != null && response.commands.Count > 0)
                        {
                            // Commands run strictly one after another, and each is reported before
                            // the next one starts.
                            foreach (var cmd in response.commands)
                            {
                                // Invoke blocks until the UI thread has run the logger. This keeps
                                // log order aligned with command order.
                                _uiControl.Invoke(new System.Action(() => _logger($"Executing Command: {cmd.command} (ID: {cmd.id})")));
                                string resultMsg = "Executed";
                                bool success = false;
                                // Stays null for force_sync and unknown commands. Those set
                                // success and resultMsg directly and never touch a device.
                                Func<ZkDeviceManager, string> action = null;

                                switch (cmd.command)
                                {
                                    case "reboot":
                                        action = dev => dev.RestartDevice() ? "Device Restarting..." : "Failed to restart";
                                        break;
                                    case "shutdown":
                                        action = dev => dev.PowerOffDevice() ? "Device Shutting Down..." : "Failed to shutdown";
                                        break;
                                    case "clear_logs":
                                        action = dev => dev.ClearAttendanceLogs() ? "Logs Cleared" : "Failed to clear";
                                        break;
                                    case "voice_test":
                                        action = dev => dev.PlayVoiceTest() ? "Voice Played" : "Voice Test Failed";
                                        break;
                                    case "clear_admins":
                                        action = dev => dev.ClearAdmins() ? "Admins Cleared" : "Failed to clear admins";
                                        break;
                                    case "enable_device":
                                        action = dev => dev.EnableDevice(true) ? "Device Enabled" : "Failed to enable";
                                        break;
                                    case "disable_device":
                                        action = dev => dev.EnableDevice(false) ? "Device Disabled" : "Failed to disable";
                                        break;
                                    case "fetch_templates_from_device":
                                        action = dev => 
                                        {
                                            // Reads every enrolled user and probes each one's
                                            // finger slots. Non-empty templates are collected into
                                            // one upload batch.
                                            var tm = new ZkTemplateManager(dev);
                                            var um = new ZkUserManager(dev);
                                            
                                            var users = um.GetAllUsers();
                                            if (users == null) return "Failed to read users";

                                            var templates = new List<object>();
                                            int count = 0;

                                            foreach (var user in users)
                                            {
                                                // Probes finger indexes 0 through 9 for every user.
                                                for (int i = 0; i < 10; i++)
                                                {
                                                    string tmpl = tm.GetFingerprintTemplate(user.EnrollNumber, i);
                                                    if (!string.IsNullOrEmpty(tmpl))
                                                    {
                                                        templates.Add(new { 
                                                            user_id = user.EnrollNumber, 
                                                            finger_index = i, 
                                                            template_data = tmpl,
                                                            template_version = "10.0"
                                                        });
                                                        count++;
                                                    }
                                                }
                                            }

                                            // Uploads only when at least one template was found.
                                            // For example, 3 users with 2 enrolled fingers each
                                            // give count 6 and "Synced 6 templates to Cloud".
                                            if (count > 0)
                                            {
                                                // Sent as the templates of the device they were read from.
                                                var uploadTask = _agentClient.UploadTemplatesAsync(dev.ConnectedIp, templates);
                                                // The delegate is synchronous, so the call blocks
                                                // this heartbeat thread-pool thread until the upload
                                                // finishes.
                                                uploadTask.Wait(); // Blocking wait as we are in a synchronous delegate
                                                return uploadTask.Result ? $"Synced {count} templates to Cloud" : "Upload failed";
                                            }
                                            return "No templates found";
                                        };
                                        break;
                                    case "push_templates_to_device":
                                        action = dev =>
                                        {
                                            // 1. Fetch Users and Push
                                            var usersTask = _agentClient.FetchUsersAsync();
                                            // Blocks until the user list arrives. A null or empty
                                            // list skips the user step, and templates are still
                                            // fetched.
                                            usersTask.Wait();
                                            var users = usersTask.Result;
                                            int uCount = 0;
                                            
                                            // Users are written to the device before any template
                                            // is written.
                                            if (users != null && users.Count > 0)
                                            {
                                                var um = new ZkUserManager(dev);
                                                foreach (var u in users)
                                                {
                                                    // Counts only the users that SetUserInfo accepted.
                                                    if (um.SetUserInfo(u)) uCount++;
                                                }
                                            }

                                            // 2. Fetch Templates and Push
                                            var tmplTask = _agentClient.FetchTemplatesAsync(null);
                                            tmplTask.Wait();
                                            var templates = tmplTask.Result;
                                            
                                            // Returns the user count already achieved, because
                                            // template restore cannot proceed without the template
                                            // list.
                                            if (templates == null) return $"Restored {uCount} users. Failed to download templates.";

                                            var tm = new ZkTemplateManager(dev);
                                            int tCount = 0;
                                            
                                            foreach (var t in templates)
                                            {
                                                // Each template arrives as Dictionary<string, object>
                                                if (t.ContainsKey("user_id") && t.ContainsKey("finger_index") && t.ContainsKey("template_data"))
                                                {
                                                    string uid = t["user_id"].ToString();
                                                    // Parsing the ToString form accepts both a JSON
                                                    // number and a numeric string such as "3". An entry
                                                    // that fails to parse, or lacks one of the three
                                                    // keys, is skipped without being counted.
                                                    if (int.TryParse(t["finger_index"].ToString(), out int fidx))
                                                    {
                                                        string tdata = t["template_data"].ToString();
                                                        if (tm.SetFingerprintTemplate(uid, fidx, tdata)) tCount++;
                                                    }
                                                }
                                            }
                                            // For example, 4 users accepted and 7 templates
                                            // written give "Restored 4 users and 7 templates."
                                            return $"Restored {uCount} users and {tCount} templates.";
                                        };
                                        break;
                                    case "sync_time":
                                        // Uses the local clock of the machine running the agent.
                                        action = dev => dev.SetDeviceTime(DateTime.Now) ? "Time Synced" : "Time Sync Failed";
                                        break;
                                    case "get_info":
                                        action = dev => 
                                        {
                                            var info = dev.GetDeviceInfoMap();
                                            // An empty map counts as failure. Otherwise the whole
                                            // map, serialized as JSON, becomes the result message
                                            // sent back to the cloud.
                                            return info.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(info) : "Failed to get info";
                                        };
                                        break;
                                    case "force_sync":
                                        // Fire-and-forget: "Sync Triggered" is reported before the
                                        // sync runs. If a sync is already in progress, this one
                                        // returns without doing anything.
                                        _ = Task.Run(() => ExecuteDataSyncAsync());
                                        success = true; 
                                        resultMsg = "Sync Triggered"; 
                                        break;
                                    default:
                                        success = false; resultMsg = "Unknown Command";
                                        break;
                                }

                                if (action != null)
                                {
                                    string res;
                                    // A command that throws is reported failed with the error,
                                    // and the rest of the batch still runs.
                                    try { res = ExecuteCommandOnDevice(action); }
                                    catch (Exception ex) { res = "Failed: " + ex.Message; }
                                    // A result counts as failed when it tells of a failure
                                    // anywhere in its text, such as "Voice Test Failed" or
                                    // "Upload failed", or is one of the connection messages. Any
                                    // other text, such as "No templates found", is reported as
                                    // completed.
                                    if (res.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || res == "Device not connected" || res == "Could not connect" || res == "No devices configured")
                                    {
                                        success = false;
                                        resultMsg = res;
                                    }
                                    else
                                    {
                                        success = true;
                                        resultMsg = res;
                                    }
                                }

                                // Report back
                                await _agentClient.UpdateCommandStatusAsync(cmd.id, success ? "completed" : "failed", resultMsg);
                                // Logs the same message that was reported to the cloud.
                                _uiControl.Invoke(new System.Action(() => _logger($"Command {cmd.command} {resultMsg}")));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Loop errors are ignored silently
                }

                // The delay follows each round, including rounds that threw. Rounds with long
                // commands therefore space out by more than 5 seconds.
                await Task.Delay(5000); // Poll every 5 seconds
            }
        }

        // Helper to execute on device
        private string ExecuteCommandOnDevice(Func<ZkDeviceManager, string> action)
        {
            // If connected, use. Else, connect default.
            if (_deviceManager.IsConnected)
            {
                // An existing connection is used as is, whichever device it points to, and it is
                // left open afterwards.
                return action(_deviceManager);
            }
            else
            {
                 // The fallback only ever connects to the first configured device.
                 if (_configService.CurrentConfig.Devices.Count > 0)
                 {
                     var d = _configService.CurrentConfig.Devices[0];
                     if(_deviceManager.Connect(d.IpAddress, d.Port))
                     {
                         var r = action(_deviceManager);
                         // Closing the one-off connection keeps it from looking persistent.
                         // Otherwise a later data sync would see IsConnected as true and leave it
                         // open.
                         _deviceManager.Disconnect(); // Disconnect after one-off command
                         return r;
                     }
                     return "Could not connect";
                 }
                 return "No devices configured";
            }
        }

        /// <summary>
        /// Visits every configured device in order. Each device's logs are pushed, and the
        /// per-device results are logged.
        /// </summary>
        private async Task ExecuteDataSyncAsync()
        {
            // The check and the set are one step under the lock. The flag guards against re-entry
            // from timer ticks and force_sync.
            lock (_syncLock)
            {
                if (_isSyncing) return;
                _isSyncing = true;
            }

            try
            {
                _uiControl.Invoke(new System.Action(() => _logger("Data Sync: Starting...")));
                int totalSynced = 0;
                
                if (_configService.CurrentConfig.Devices.Count == 0)
                {
                     _uiControl.Invoke(new System.Action(() => _logger("Data Sync: No devices configured.")));
                     // Cleared here before the early return, and cleared again by the finally
                     // block.
                     _isSyncing = false;
                     return;
                }

                foreach (var device in _configService.CurrentConfig.Devices)
                {
                    // Remembers whether the shared connection was already open to this device. Any
                    // other device is read through a connection of its own, opened and closed in
                    // this iteration, so the shared one stays as it was.
                    bool wasConnected = _deviceManager.IsConnected && _deviceManager.ConnectedIp == device.IpAddress && _deviceManager.ConnectedPort == device.Port;
                    var manager = wasConnected ? _deviceManager : new ZkDeviceManager();
                    bool connected = wasConnected;
                    if (!wasConnected)
                    {
                        connected = manager.Connect(device.IpAddress, device.Port);
                    }
                    
                    if(connected)
                    {
                        var logs = manager.DownloadAttendanceLogs();
                        // Disconnects before the upload, so the device is not held open while logs
                        // go over the network.
                        if (!wasConnected) manager.Disconnect();

                        if (logs.Count > 0)
                        {
                            var result = await _agentClient.PushLogsAsync(logs, device.IpAddress);
                            // Only successful pushes are added to totalSynced and logged. A push
                            // that does not succeed produces no log line.
                            if (result.success)
                            {
                                totalSynced += result.total_received;
                                _uiControl.Invoke(new System.Action(() => _logger($"Synced {result.total_received} logs for {device.IpAddress}")));
                            }
                        }
                        else
                        {
                            _uiControl.Invoke(new System.Action(() => _logger($"No new logs for {device.IpAddress}")));
                        }
                    }
                    else
                    {
                        _uiControl.Invoke(new System.Action(() => _logger($"Could not connect to {device.IpAddress}")));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the run, and devices after the failing one are not visited in
                // that pass.
                _uiControl.Invoke(new System.Action(() => _logger($"Data Sync Error: {ex.Message}")));
            }
            finally
            {
                _isSyncing = false;
            }
        }
        
        public void Dispose()
        {
            // Releases only the timer.
            _timer?.Dispose();
        }
    }
}
