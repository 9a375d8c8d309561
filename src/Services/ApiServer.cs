/*
 * Serves a small local JSON API on the configured AgentPort. Every request must carry the
 * configured ApiKey. The routes report status, list users from the clock, download attendance logs
 * and save them locally, and connect to a device. It first tries to listen on all interfaces and
 * falls back to localhost. A background loop accepts requests and handles each one completely
 * before accepting the next. The device connect step is marshalled onto the UI thread through the
 * supplied control.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;

namespace ZkSyncAgent.Services
{
    public class ApiServer
    {
        private HttpListener _listener;
        private readonly ZkDeviceManager _deviceManager;
        private readonly ZkUserManager _userManager;
        private readonly ZkTemplateManager _templateManager;
        /// <summary>
        /// Connect is run through this control's Invoke so that it executes on the thread that owns
        /// the window.
        /// </summary>
        private readonly System.Windows.Forms.Control _uiControl; // To Invoke UI updates safely
        private readonly ConfigService _configService;
        public string ListeningUrl { get; private set; } = "";

        public ApiServer(ZkDeviceManager deviceManager, ZkUserManager userManager, ZkTemplateManager templateManager, System.Windows.Forms.Control uiControl, ConfigService configService)
        {
            _deviceManager = deviceManager;
            _userManager = userManager;
            _templateManager = templateManager;
            _uiControl = uiControl;
            _configService = configService;
            _listener = new HttpListener();
        }

        /// <summary>
        /// This stays false when Start gave up, which callers can check after calling Start.
        /// </summary>
        public bool IsListening => _listener.IsListening;

        public void Start()
        {
            int port = _configService.CurrentConfig.AgentPort;
            try 
            {
                _listener.Prefixes.Clear();
                // Binding the wildcard prefix on Windows usually needs administrator rights or a
                // URL reservation. Without them, Start throws HttpListenerException and the
                // localhost fallback below is used.
                _listener.Prefixes.Add($"http://*:{port}/");
                _listener.Start();
                ListeningUrl = $"http://*:{port}/";
                Console.WriteLine($"API Server started on all interfaces (Port {port})");
            }
            catch (HttpListenerException) 
            {
                // Fallback to localhost if permission denied
                try 
                {
                    // A new listener is created so the wildcard prefix from the failed attempt is
                    // not carried over.
                    _listener = new HttpListener(); // Re-instantiate
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    _listener.Start();
                    ListeningUrl = $"http://localhost:{port}/";
                    Console.WriteLine($"API Server started on Localhost only (Port {port})");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show($"API Server Failed to Start: {ex.Message}", "API Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    // Returning here skips the accept loop, so no request is ever served and
                    // IsListening stays false.
                    return;
                }
            }

            Task.Run(() => ListenLoop());
        }

        public void Stop()
        {
            // The check keeps Stop harmless when the server never started or was already stopped.
            if (_listener.IsListening)
            {
                _listener.Stop();
                _listener.Close();
            }
        }

        /// <summary>
        /// The loop ends when Stop makes the pending GetContextAsync throw HttpListenerException.
        /// Because ProcessRequest runs before the next accept, a slow device download holds up
        /// every other client.
        /// </summary>
        private async void ListenLoop()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    ProcessRequest(context);
                }
                catch (HttpListenerException)
                {
                    // Listener stopped
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("API Request Error: " + ex.Message);
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;

            // 1. Authentication
            string? key = req.Headers["X-API-KEY"] ?? req.QueryString["api_key"];
            // The header is preferred, and the api_key query parameter is used only when the
            // header is absent. Authentication runs before routing, so a wrong key gets 401 even
            // on unknown paths.
            if (key != _configService.CurrentConfig.ApiKey)
            {
                SendJson(res, new { error = "Unauthorized" }, 401);
                return;
            }

            // 2. Routing
            string path = req.Url?.AbsolutePath.ToLower() ?? "/";
            object response = new { message = "Endpoint not found" };
            int statusCode = 404;

            try
            {
                if (path == "/api/status")
                {
                    // The address is the first configured device's, the one AgentClient reports.
                    var devices = _configService.CurrentConfig.Devices;
                    response = new { connected = _deviceManager.IsConnected, device_ip = devices.Count > 0 ? devices[0].IpAddress : "" };
                    statusCode = 200;
                }
                else if (path == "/api/users")
                {
                    var users = _userManager.GetAllUsers();
                    response = new { count = users.Count, users = users };
                    statusCode = 200;
                }
                else if (path == "/api/logs")
                {
                    // Fetched logs are also saved to the local file, which keeps only punches not
                    // stored before. Every fetched log is returned either way.
                    var logs = _deviceManager.DownloadAttendanceLogs();
                    
                    // Save logs automatically
                    if (logs.Count > 0)
                    {
                        var storage = new StorageService();
                        storage.SaveLogs(logs);
                    }

                    response = new { count = logs.Count, logs = logs };
                    statusCode = 200;
                }
                else if (path == "/api/connect")
                {
                    string? ip = req.QueryString["ip"];
                    string portStr = req.QueryString["port"] ?? "";
                    int port = int.TryParse(portStr, out var p) ? p : 4370;
                    
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // Invoke blocks this request until Connect returns on the UI thread. The
                        // reply reports the outcome of Connect.
                        bool connected = false;
                        _uiControl.Invoke(new Action(() => {
                            connected = _deviceManager.Connect(ip, port);
                        }));
                        response = new { success = connected, target = $"{ip}:{port}" };
                        statusCode = 200;
                    }
                    else
                    {
                        response = new { error = "Missing IP" };
                        statusCode = 400;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a route becomes a 500 reply carrying only the exception
                // message.
                response = new { error = ex.Message };
                statusCode = 500;
            }

            SendJson(res, response, statusCode);
        }

        private void SendJson(HttpListenerResponse res, object data, int statusCode)
        {
            res.StatusCode = statusCode;
            res.ContentType = "application/json";
            // The wildcard origin lets browser pages served from any origin read these replies.
            res.AddHeader("Access-Control-Allow-Origin", "*"); // CORS
            
            string json = JsonSerializer.Serialize(data);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            
            res.ContentLength64 = buffer.Length;
            res.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the output stream completes the response. Without it the client would wait
            // for more data.
            res.OutputStream.Close();
        }
    }
}
