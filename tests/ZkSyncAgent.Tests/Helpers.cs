/*
 * Test helpers: each test runs in a fresh working folder (settings, stored punches and terminal
 * files are relative paths), the window runs on a UI thread of its own so that the program's
 * Invoke calls are served, and modal dialogs are answered from the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using BackendStandIn;
using Xunit;
using zkemkeeper;
using ZkSyncAgent.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZkSyncAgent.Tests
{
    public abstract class InFolder : IDisposable
    {
        protected const string TerminalIp = "127.0.0.1";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "zksync-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Environment.CurrentDirectory;
        private readonly List<IDisposable> _cleanup = new();

        protected InFolder()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
        }

        public virtual void Dispose()
        {
            foreach (var item in Enumerable.Reverse(_cleanup)) item.Dispose();
            Environment.CurrentDirectory = _previous;
        }

        protected T Later<T>(T item) where T : IDisposable { _cleanup.Add(item); return item; }

        protected static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected static void Eventually(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>A terminal file for the stand-in: two users, one template and three punches.</summary>
        protected static TerminalMemory Terminal()
        {
            var memory = new TerminalMemory
            {
                Users =
                {
                    new TerminalUser { EnrollNumber = "1", Name = "Ann", CardNumber = "1001" },
                    new TerminalUser { EnrollNumber = "2", Name = "Ben", Password = "42", Privilege = 14 }
                },
                Templates = { new TerminalTemplate { EnrollNumber = "1", FingerIndex = 3, Data = "T1" } },
                Punches =
                {
                    new TerminalPunch { EnrollNumber = "1", InOutMode = 0, VerifyMode = 1, Time = new DateTime(2026, 12, 17, 8, 0, 0) },
                    new TerminalPunch { EnrollNumber = "2", InOutMode = 0, VerifyMode = 15, Time = new DateTime(2026, 12, 17, 9, 0, 0) },
                    new TerminalPunch { EnrollNumber = "1", InOutMode = 1, VerifyMode = 1, Time = new DateTime(2026, 12, 17, 17, 0, 0) }
                },
                Clock = new DateTime(2026, 12, 18, 7, 30, 15),
                Info = { ["Firmware"] = "Ver 6.60", ["SerialNumber"] = "SN1" }
            };
            File.WriteAllText($"zkdevice-{TerminalIp}-4370.json", JsonSerializer.Serialize(memory));
            return memory;
        }

        protected static TerminalMemory ReadTerminal()
            => JsonSerializer.Deserialize<TerminalMemory>(File.ReadAllText($"zkdevice-{TerminalIp}-4370.json"))!;

        protected static AppSettings Settings(bool autoSync = false, string backendUrl = "http://127.0.0.1:9", params DeviceConfig[] devices)
        {
            var settings = new AppSettings { AgentPort = FreePort(), ApiKey = "agent-key", BackendUrl = backendUrl, AutoSyncEnabled = autoSync, Devices = devices.ToList() };
            File.WriteAllText("appsettings.json", JsonSerializer.Serialize(settings));
            return settings;
        }

        protected static DeviceConfig Device(int port = 4370) => new() { id = 1, Name = "Gate", IpAddress = TerminalIp, Port = port };

        /// <summary>The backend stand-in on loopback with a data file in the working folder.</summary>
        protected Backend StartBackend(string data)
        {
            File.WriteAllText("backend.json", data);
            return Later(new Backend());
        }

        protected sealed class Backend : IDisposable
        {
            public readonly string Url;
            private readonly BackendServer _server;

            public Backend()
            {
                var port = FreePort();
                Url = $"http://127.0.0.1:{port}";
                _server = new BackendServer(port, Path.GetFullPath("backend.json"));
                _server.Start();
            }

            public JsonElement Data => JsonDocument.Parse(File.ReadAllText("backend.json")).RootElement;

            public void Dispose() => _server.Stop();
        }

        protected Window Open() => Later(new Window());
    }

    /// <summary>
    /// One UI thread for the whole run: Mono posts every await continuation of WinForms code
    /// through a control made on the first UI thread, so that thread must live on.
    /// </summary>
    public static class UiThread
    {
        private static readonly Control Marshal = Start();

        private static Control Start()
        {
            Control? marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return marshal!;
        }

        public static T Run<T>(Func<T> f) => (T)Marshal.Invoke(f);
    }

    /// <summary>MainForm as Program.Main shows it, on the UI thread.</summary>
    public sealed class Window : IDisposable
    {
        public readonly MainForm Form;

        public Window()
        {
            var shown = new ManualResetEventSlim();
            Form = UiThread.Run(() =>
            {
                var form = new MainForm();
                form.Shown += (s, e) => shown.Set();
                form.Show();
                return form;
            });
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "window did not open");
        }

        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

        public T Run<T>(Func<T> f) => (T)Form.Invoke(f);

        public void Run(Action a) => Form.Invoke(a);

        public T Find<T>(Func<T, bool> match) where T : Control
            => Run(() => All(Form).OfType<T>().First(match));

        private static IEnumerable<Control> All(Control parent)
            => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Shows the button's tab and clicks it, as a user can; waits for the handler unless it opens a dialog.</summary>
        public void Click(string text, bool wait = true)
        {
            var button = Find<Button>(b => b.Text == text);
            // Controls earlier in the parent's list lie above it, and a user can't click through them.
            Assert.False(Run(() => button.Parent.Controls.Cast<Control>().TakeWhile(c => c != button).Any(c => c.Bounds.IntersectsWith(button.Bounds))), $"\"{text}\" is covered");
            Action click = () =>
            {
                for (Control? c = button; c != null; c = c.Parent)
                    if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
                button.PerformClick();
            };
            if (wait) Run(click); else Form.BeginInvoke(click);
        }

        /// <summary>Waits for the modal dialog with this caption.</summary>
        public Form Dialog(string caption)
        {
            Form? dialog;
            var until = DateTime.Now.AddSeconds(15);
            while ((dialog = Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Text == caption && f.Visible))) == null)
            {
                Assert.True(DateTime.Now < until, $"no dialog \"{caption}\"");
                Thread.Sleep(50);
            }
            return dialog;
        }

        /// <summary>Closes the dialog with the answer, after typing into its text box; returns the texts it showed.</summary>
        public string Answer(string caption, DialogResult answer, string? typed = null)
        {
            var dialog = Dialog(caption);
            var shown = Run(() =>
            {
                // A message box may draw its text rather than hold it in a control.
                var drawn = dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog));
                var shown = string.Join("\n", All(dialog).Select(c => c.Text).Concat(drawn));
                if (typed != null) All(dialog).OfType<TextBox>().First().Text = typed;
                dialog.DialogResult = answer;
                return shown;
            });
            // Seen closed from the UI thread, the dialog's caller has run on to its end.
            while (Run(() => dialog.Visible)) Thread.Sleep(20);
            return shown;
        }

        public IEnumerable<Control> Controls(Control parent) => Run(() => All(parent).ToList());

        public List<string> LogLines => Run(() => Field<ListBox>("_lstLogs").Items.Cast<string>().ToList());

        public void Dispose()
        {
            Field<Services.SyncService>("_syncService").Dispose();
            // Dispose leaves the command loop running: left a dead backend and no devices, it
            // finds nothing more to save into the next test's folder.
            var config = Field<Services.ConfigService>("_configService").CurrentConfig;
            config.BackendUrl = "http://127.0.0.1:9";
            config.Devices = new();
            Field<Services.ApiServer>("_apiServer").Stop();
            Run(() => Form.Close());
        }
    }
}
