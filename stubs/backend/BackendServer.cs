/*
 * STAND-IN for the school's backend, for machines where it can't be had. It is not the real server:
 * it serves only the eight routes under /api/v1/agent/ that ZkSyncAgent's AgentClient calls, on
 * 127.0.0.1 at the port given, from one JSON data file (see backend-data.example.json). The file
 * holds the key, the school name, the devices, the pending commands, the users and the templates;
 * what the agent sends is kept in the same file: received_logs, system_logs, synced_users,
 * command_results, and uploaded templates join "templates". The file is read again for every
 * request, so commands can be queued while it runs.
 *
 * Usage: mono backend.exe <port> <data file>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BackendStandIn
{
    public class BackendServer
    {
        private const string Prefix = "/api/v1/agent/";
        private readonly HttpListener _listener = new();
        private readonly string _dataFile;
        private readonly object _fileLock = new();

        public BackendServer(int port, string dataFile)
        {
            _dataFile = dataFile;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.WriteLine("Usage: backend.exe <port> <data file>");
                return;
            }
            var server = new BackendServer(port, args[1]);
            server.Start();
            Console.WriteLine($"Backend stand-in on http://127.0.0.1:{port}/ serving {args[1]}. Enter ends it.");
            Console.ReadLine();
            server.Stop();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(await _listener.GetContextAsync()); }
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                }
            });
        }

        public void Stop() => _listener.Close();

        private void Handle(HttpListenerContext context)
        {
            var req = context.Request;
            var route = req.Url.AbsolutePath.StartsWith(Prefix) ? req.Url.AbsolutePath.Substring(Prefix.Length) : "";
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();

            int status;
            JsonNode reply;
            lock (_fileLock)
            {
                var data = JsonNode.Parse(File.ReadAllText(_dataFile))!.AsObject();
                if (req.Headers["X-School-API-Key"] != (string?)data["api_key"])
                {
                    (status, reply) = (401, new JsonObject { ["message"] = "Invalid API key" });
                }
                else
                {
                    var sent = body.Length > 0 ? JsonNode.Parse(body) : null;
                    (status, reply) = Route(req.HttpMethod + " " + route, sent, data);
                    if (req.HttpMethod == "POST" && status == 200) Save(_dataFile, data.ToJsonString(new() { WriteIndented = true }));
                }
            }
            Console.WriteLine($"{req.HttpMethod} {req.Url.AbsolutePath} -> {status}");

            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static (int, JsonNode) Route(string route, JsonNode? sent, JsonObject data)
        {
            switch (route)
            {
                case "GET config":
                    return (200, new JsonObject
                    {
                        ["school_name"] = data["school_name"]?.DeepClone(),
                        ["devices"] = List(data, "devices").DeepClone(),
                        ["commands"] = List(data, "commands").DeepClone()
                    });
                case "POST command-status":
                    var commands = List(data, "commands");
                    var done = commands.FirstOrDefault(c => (int?)c?["id"] == (int?)sent?["command_id"]);
                    if (done == null) return (404, new JsonObject { ["message"] = "No such pending command" });
                    commands.Remove(done);
                    done["status"] = sent!["status"]!.DeepClone();
                    done["result"] = sent["result"]?.DeepClone();
                    List(data, "command_results").Add(done);
                    return (200, new JsonObject { ["success"] = true });
                case "POST sync-logs":
                    var logs = sent?["logs"]?.AsArray() ?? new JsonArray();
                    foreach (var log in logs)
                    {
                        log!["device_ip"] = sent!["device_ip"]?.DeepClone();
                        List(data, "received_logs").Add(log.DeepClone());
                    }
                    return (200, new JsonObject { ["success"] = true, ["message"] = $"Received {logs.Count} logs", ["total_received"] = logs.Count });
                case "POST system-logs":
                    foreach (var line in sent?["logs"]?.AsArray() ?? new JsonArray()) List(data, "system_logs").Add(line!.DeepClone());
                    return (200, new JsonObject { ["success"] = true });
                case "POST sync-users":
                    data["synced_users"] = sent?.DeepClone();
                    return (200, new JsonObject { ["success"] = true });
                case "POST templates/upload":
                    var templates = List(data, "templates");
                    foreach (var t in sent?["templates"]?.AsArray() ?? new JsonArray())
                    {
                        foreach (var old in templates.Where(o => SameFinger(o, t)).ToList()) templates.Remove(old);
                        templates.Add(t!.DeepClone());
                    }
                    return (200, new JsonObject { ["success"] = true });
                case "GET templates/download":
                    return (200, new JsonObject { ["templates"] = List(data, "templates").DeepClone() });
                case "GET users/download":
                    return (200, new JsonObject { ["users"] = List(data, "users").DeepClone() });
                default:
                    return (404, new JsonObject { ["message"] = "Not found" });
            }
        }

        /// <summary>Replaces the file whole, so that a reader never sees it half-written.</summary>
        public static void Save(string file, string json)
        {
            File.WriteAllText(file + ".new", json);
            File.Replace(file + ".new", file, null);
        }

        private static bool SameFinger(JsonNode? a, JsonNode? b)
            => a?["user_id"]?.ToString() == b?["user_id"]?.ToString() && a?["finger_index"]?.ToString() == b?["finger_index"]?.ToString();

        /// <summary>The array under the name, made empty where the file has none.</summary>
        private static JsonArray List(JsonObject data, string name)
        {
            if (data[name] is not JsonArray array) data[name] = array = new JsonArray();
            return array;
        }
    }
}
