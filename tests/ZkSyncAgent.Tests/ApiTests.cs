/*
 * The local API, served by the window's ApiServer on AgentPort.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;
using ZkSyncAgent.Services;

namespace ZkSyncAgent.Tests
{
    public class ApiTests : InFolder
    {
        private readonly HttpClient _http = new();
        private string _root = "";

        /// <summary>
        /// The key defaults to "agent-key", the ApiKey that Settings writes; passing null sends no
        /// X-API-KEY header. The body is parsed as JSON whatever the status, so every reply,
        /// refusals included, must be JSON.
        /// </summary>
        private (HttpStatusCode, JsonElement) Get(string path, string? key = "agent-key")
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _root + path);
            if (key != null) request.Headers.Add("X-API-KEY", key);
            var response = _http.SendAsync(request).GetAwaiter().GetResult();
            return (response.StatusCode, JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement);
        }

        /// <summary>
        /// Writes the terminal file for port 4370 and then appsettings.json on a free port, both
        /// before the window opens; _root is empty until this runs.
        /// </summary>
        private Window Start(params ZkSyncAgent.Models.DeviceConfig[] devices)
        {
            Terminal();
            _root = $"http://127.0.0.1:{Settings(devices: devices).AgentPort}";
            return Open();
        }

        /// <summary>
        /// Terminal() stores two users and three punches, which is where the counts 2 and 3 come
        /// from, and "Ben" is the second user.
        /// </summary>
        [Fact]
        public void ApiConnectsListsUsersAndStoresLogs()
        {
            Start(Device());

            var (code, body) = Get("/api/connect?ip=127.0.0.1&port=4370");
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.True(body.GetProperty("success").GetBoolean());
            Assert.Equal("127.0.0.1:4370", body.GetProperty("target").GetString());

            (_, body) = Get("/api/users");
            Assert.Equal(2, body.GetProperty("count").GetInt32());
            Assert.Equal("Ben", body.GetProperty("users")[1].GetProperty("Name").GetString());

            (_, body) = Get("/api/logs?api_key=agent-key", key: null);
            Assert.Equal(3, body.GetProperty("count").GetInt32());
            Assert.Equal(3, new StorageService().GetLogs().Count);
        }

        [Fact]
        public void ApiRefusesAWrongKeyAMissingIpAndAnUnknownPath()
        {
            Start();
            Assert.Equal(HttpStatusCode.Unauthorized, Get("/api/status", "other").Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("/api/status", null).Item1);
            // A connect with no ip is refused with 400, before any terminal is tried.
            Assert.Equal(HttpStatusCode.BadRequest, Get("/api/connect?port=4370").Item1);
            Assert.Equal(HttpStatusCode.NotFound, Get("/api/nothing").Item1);
        }

        [Fact]
        public void StatusReportsTheConnectionAndTheFirstDevice()
        {
            Start(Device(), Device(4371));

            var (_, body) = Get("/api/status");
            Assert.False(body.GetProperty("connected").GetBoolean());
            Assert.Equal("127.0.0.1", body.GetProperty("device_ip").GetString());

            // No port is given, and only the terminal file for 4370 exists, so this connect works
            // only if the agent falls back to 4370.
            Get("/api/connect?ip=127.0.0.1");
            Assert.True(Get("/api/status").Item2.GetProperty("connected").GetBoolean());
        }

        [Fact]
        public void StatusWithNoDeviceAndConnectToAnAbsentTerminal()
        {
            Start();
            Assert.Equal("", Get("/api/status").Item2.GetProperty("device_ip").GetString());

            // No terminal file exists for 4999, so the connect fails. That failure comes back as
            // HTTP 200 with success false, not as an error status.
            var (code, body) = Get("/api/connect?ip=127.0.0.1&port=4999");
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.False(body.GetProperty("success").GetBoolean());
        }
    }
}
