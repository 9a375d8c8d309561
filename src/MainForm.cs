/*
 * Builds the agent's single window and connects it to the device, user, template, API, config,
 * backend and sync services. All of these services are created once in InitializeComponent and
 * share one ZkDeviceManager. Device entries live in the configuration's device list and are
 * mirrored into the dashboard grid, and the remove and connect handlers depend on that grid's row
 * order. Users and attendance records come from the connected device or from local storage and are
 * bound to read-only grids; slow device calls run off the UI thread and their results are
 * marshalled back. Every Log call prints to the on-screen list and also queues a SystemLog, which
 * a 30-second timer pushes to the backend in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZkSyncAgent.Services;
using ZkSyncAgent.Models;

namespace ZkSyncAgent
{
    /// <summary>
    /// Windows Forms window that owns the services and all the tabs; constructing it also starts
    /// the local API server, the log-flush timer and the sync service.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// One device connection shared by the user and template managers, the API server and the
        /// sync service, so connecting it from the dashboard changes which device all of them talk
        /// to.
        /// </summary>
        private ZkDeviceManager _deviceManager;
        private ZkUserManager _userManager;
        private ZkTemplateManager _templateManager;
        private ApiServer _apiServer;
        private ConfigService _configService;
        private AgentClient _agentClient;
        /// <summary>
        /// Receives Log as its message callback, so its messages appear in the System Logs tab and
        /// are queued for upload like the form's own.
        /// </summary>
        private SyncService _syncService;

        private TabControl _tabControl;
        private TabPage _tabDashboard;
        private TabPage _tabUsers;
        private TabPage _tabLogs;
        private TabPage _tabAttendance;
        private TabPage _tabSettings;

        // Dashboard Controls
        private DataGridView _gridDevices;
        private Button _btnConnect;
        private Button _btnDownloadLogs;
        private Label _lblStatus;
        private Label _lblApiStatus;
        private Label _lblStatsUsers;
        private Label _lblStatsLogs;

        // User Management Controls
        private DataGridView _gridUsers;
        private Button _btnRefreshUsers;
        private Button _btnDeleteUser;

        // Attendance Controls
        private DataGridView _gridAttendance;
        private Button _btnRefreshAttendance;

        // Logs Controls
        private ListBox _lstLogs;
        private Button _btnClearLogs;

        // Settings Controls
        private TextBox _txtAgentPort;
        private TextBox _txtBackendUrl;
        private TextBox _txtApiKey;
        private TextBox _txtSyncInterval;
        private CheckBox _chkAutoSync;
        private Button _btnSaveSettings;
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and FlushLogsAsync starts there.
        /// </summary>
        private System.Windows.Forms.Timer _logSyncTimer;
        /// <summary>
        /// Log entries not yet pushed to the backend; Log adds to it and FlushLogsAsync drains it,
        /// both under a lock on this list.
        /// </summary>
        private readonly List<SystemLog> _logBuffer = new List<SystemLog>();

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds everything in a fixed order. Services come first because ApiServer and
        /// SyncService take the device manager, the config service and this form, and the tab
        /// control and tab contents follow. BuildLogsTab must run before BuildAttendanceTab: the
        /// attendance tab loads history at once, and that load calls Log, which writes to the list
        /// box the logs tab creates. UpdateApiLabel needs the dashboard's status label, and the
        /// flush timer and sync service start last, once Log is usable from their callbacks.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "ZKTeco Sync Agent - Enterprise Edition";
            this.Size = new System.Drawing.Size(900, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

            // Services
            _configService = new ConfigService();
            _deviceManager = new ZkDeviceManager();
            _userManager = new ZkUserManager(_deviceManager);
            _templateManager = new ZkTemplateManager(_deviceManager);
            _apiServer = new ApiServer(_deviceManager, _userManager, _templateManager, this, _configService);
            _agentClient = new AgentClient(_configService);
            _syncService = new SyncService(_agentClient, _deviceManager, _configService, this, (msg) => Log(msg));

            // Tab Control
            _tabControl = new TabControl { Dock = DockStyle.Fill };
            _tabDashboard = new TabPage { Text = "  Dashboard  " };
            _tabUsers = new TabPage { Text = "  User Management  " };
            _tabAttendance = new TabPage { Text = "  Attendance Details  " };
            _tabLogs = new TabPage { Text = "  System Logs  " };
            _tabSettings = new TabPage { Text = "  Settings  " };

            _tabControl.Controls.AddRange(new Control[] { _tabDashboard, _tabUsers, _tabAttendance, _tabLogs, _tabSettings });
            this.Controls.Add(_tabControl);

            // Init API
            _apiServer.Start();

            // Build Tabs
            BuildDashboardTab();
            BuildUsersTab();
            BuildLogsTab();
            BuildAttendanceTab();
            BuildSettingsTab();

            Log("Application Started.");
            UpdateApiLabel();
            InitializeLogSync();
            _syncService.Start();
        }

        /// <summary>
        /// Lays out the dashboard: the device grid with add, remove and test buttons, the download
        /// button, four statistic cards and the API status bar, then fills the grid from the saved
        /// configuration.
        /// </summary>
        private void BuildDashboardTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            _tabDashboard.Controls.Add(panel);

            // Device Monitor Group
            var grpDevice = new GroupBox { Text = "Device Monitor", Location = new System.Drawing.Point(20, 20), Size = new System.Drawing.Size(820, 220) };
            
            // Read-only and single-select because the handlers act on the first selected row only;
            // with no new-row placeholder, every row corresponds to one configured device.
            _gridDevices = new DataGridView 
            { 
                Location = new System.Drawing.Point(20, 30), 
                Size = new System.Drawing.Size(600, 150),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ReadOnly = true,
                AllowUserToAddRows = false
            };

            var btnAdd = new Button { Text = "Add Device", Location = new System.Drawing.Point(640, 30), Width = 150, Height = 30 };
            btnAdd.Click += BtnAddDevice_Click;

            var btnRemove = new Button { Text = "Remove Device", Location = new System.Drawing.Point(640, 70), Width = 150, Height = 30 };
            btnRemove.Click += BtnRemoveDevice_Click;

            _btnConnect = new Button { Text = "Test Connection", Location = new System.Drawing.Point(640, 150), Width = 150, Height = 30, BackColor = System.Drawing.Color.LightSkyBlue };
            _btnConnect.Click += BtnConnect_Click;

            _lblStatus = new Label { Text = "Ready", Location = new System.Drawing.Point(640, 190), AutoSize = true, ForeColor = System.Drawing.Color.Gray };

            grpDevice.Controls.AddRange(new Control[] { _gridDevices, btnAdd, btnRemove, _btnConnect, _lblStatus });

            // Sync Group
            var grpSync = new GroupBox { Text = "Sync Actions", Location = new System.Drawing.Point(20, 260), Size = new System.Drawing.Size(820, 80) };
            
            // Enabled from the start, unlike the user buttons, and SetConnectionState keeps it
            // enabled in both states.
            _btnDownloadLogs = new Button { Text = "Download Logs (All Devices)", Location = new System.Drawing.Point(20, 30), Width = 200, Height = 35, Enabled = true };
            _btnDownloadLogs.Click += BtnDownloadLogs_Click;

            grpSync.Controls.Add(_btnDownloadLogs);

            // Statistics Group
            var grpStats = new GroupBox { Text = "Live Statistics", Location = new System.Drawing.Point(20, 360), Size = new System.Drawing.Size(820, 180) };
            
            // Only the first two cards keep a reference to their value label; UpdateStats and the
            // users refresh write into these.
            _lblStatsUsers = CreateCard(grpStats, "Total Users", "0", 20, 30, System.Drawing.Color.LightBlue);
            _lblStatsLogs = CreateCard(grpStats, "Attendance Records", "0", 220, 30, System.Drawing.Color.LightGreen);
            CreateCard(grpStats, "Synced Online", "0", 420, 30, System.Drawing.Color.LightGoldenrodYellow);
            CreateCard(grpStats, "Sync Errors", "0", 620, 30, System.Drawing.Color.LightPink);

            var btnSyncConfig = new Button { Text = "Sync Config", Location = new System.Drawing.Point(640, 30), Width = 150, Height = 30, BackColor = System.Drawing.Color.LightYellow };
            // Async lambda, so the UI thread stays free while the backend is asked for the device
            // list.
            btnSyncConfig.Click += async (s, e) => await SyncConfigAsync();

            var btnClearStats = new Button { Text = "Clear Stats", Location = new System.Drawing.Point(480, 30), Width = 150, Height = 30 };
            // Resets only the attendance card; the users card keeps its value.
            btnClearStats.Click += (s, e) => { _lblStatsLogs.Text = "0"; };

            // In the Sync Actions group: in the statistics group the fourth card would cover them.
            grpSync.Controls.AddRange(new Control[] { btnSyncConfig, btnClearStats });
            
            // Docked to the bottom of the panel; UpdateApiLabel sets its text and colour after the
            // API server has been started.
            _lblApiStatus = new Label 
            { 
                Text = "Initializing API...", 
                Dock = DockStyle.Bottom, 
                Height = 30, 
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                BackColor = System.Drawing.Color.WhiteSmoke
            };

            panel.Controls.AddRange(new Control[] { grpDevice, grpSync, grpStats, _lblApiStatus });
            
            // Columns setup for Grid
            _gridDevices.Columns.Add("Name", "Device Name");
            // The column names Ip, Port and Status are the keys BtnConnect_Click uses to read and
            // write cells, so they must stay in step with it.
            _gridDevices.Columns.Add("Ip", "IP Address");
            _gridDevices.Columns.Add("Port", "Port");
            _gridDevices.Columns.Add("Status", "Status");
            
            // The columns must exist before this call, because rows are added by position.
            LoadDevicesToGrid();
        }

        /// <summary>
        /// Rebuilds the grid from scratch with one row per configured device, in list order; each
        /// row starts with status "Ready" until a connection test changes it.
        /// </summary>
        private void LoadDevicesToGrid()
        {
            _gridDevices.Rows.Clear();
            foreach(var d in _configService.CurrentConfig.Devices)
            {
                _gridDevices.Rows.Add(d.Name, d.IpAddress, d.Port, "Ready");
            }
        }

        /// <summary>
        /// Asks for an IP address and appends a device on port 4370, named from the count before
        /// adding: with two devices saved, the new one becomes "Device 3". An empty or null answer
        /// adds nothing.
        /// </summary>
        private void BtnAddDevice_Click(object sender, EventArgs e)
        {
            string ip = Prompt.ShowDialog("Enter Device IP:", "Add Device", "192.168.1.201");
            if (!string.IsNullOrEmpty(ip))
            {
                _configService.CurrentConfig.Devices.Add(new DeviceConfig { IpAddress = ip, Port = 4370, Name = "Device " + (_configService.CurrentConfig.Devices.Count + 1) });
                // Saved before the grid reloads, so the grid always reflects what was written.
                _configService.SaveConfig(_configService.CurrentConfig);
                LoadDevicesToGrid();
            }
        }

        /// <summary>
        /// Uses the selected row's index as the index into the config device list, which
        /// LoadDevicesToGrid wrote in list order. The change is saved and the grid is rebuilt so
        /// the indexes line up again.
        /// </summary>
        private void BtnRemoveDevice_Click(object sender, EventArgs e)
        {
            if (_gridDevices.SelectedRows.Count > 0)
            {
                int index = _gridDevices.SelectedRows[0].Index;
                _configService.CurrentConfig.Devices.RemoveAt(index);
                _configService.SaveConfig(_configService.CurrentConfig);
                LoadDevicesToGrid();
            }
        }

        /// <summary>
        /// Tests the selected device with a throwaway manager, so a failed attempt leaves the
        /// shared connection as it was. Only on success is the shared manager disconnected and
        /// reconnected to this device.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e)
        {
            if (_gridDevices.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select a device from the list.");
                return;
            }

            var row = _gridDevices.SelectedRows[0];
            string ip = row.Cells["Ip"].Value.ToString();
            // The port is read back from the grid's text, which LoadDevicesToGrid filled from the
            // integer port in the config.
            int port = int.Parse(row.Cells["Port"].Value.ToString());

            Log($"Testing connection to {ip}...");
            
            // Temp manager for testing
            var tempManager = new ZkDeviceManager();
            if (tempManager.Connect(ip, port))
            {
                row.Cells["Status"].Value = "Online";
                row.Cells["Status"].Style.ForeColor = System.Drawing.Color.Green;
                Log($"Connection to {ip} successful.");
                // The test connection is closed before the shared manager connects to the same
                // address.
                tempManager.Disconnect();
                
                // Set as active for background service
                _deviceManager.Disconnect();
                bool active = _deviceManager.Connect(ip, port);
                // Enables the user buttons when the shared manager connected, then reads the user
                // count on a background thread.
                SetConnectionState(active);
                UpdateStats();
            }
            else
            {
                row.Cells["Status"].Value = "Offline";
                row.Cells["Status"].Style.ForeColor = System.Drawing.Color.Red;
                Log($"Failed to connect to {ip}.");
                // On failure the shared manager is left alone, but the user buttons are disabled.
                SetConnectionState(false);
            }
        }

        /// <summary>
        /// Adds a bordered, coloured panel with a title and a large centred value to the group, and
        /// returns the value label so the caller can update the figure later.
        /// </summary>
        private Label CreateCard(GroupBox parent, string title, string value, int x, int y, System.Drawing.Color bg)
        {
            var panel = new Panel { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(180, 120), BackColor = bg, BorderStyle = BorderStyle.FixedSingle };
            var lblTitle = new Label { Text = title, Location = new System.Drawing.Point(10, 10), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 10F) };
            var lblValue = new Label { Text = value, Location = new System.Drawing.Point(10, 40), AutoSize = false, Size = new System.Drawing.Size(160, 40), Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            
            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblValue);
            parent.Controls.Add(panel);
            return lblValue;
        }

        private void BuildUsersTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            
            // Starts disabled; SetConnectionState enables it after a successful device test.
            _btnRefreshUsers = new Button { Text = "Refresh Users", Location = new System.Drawing.Point(10, 10), Width = 120, Height = 30, Enabled = false };
            _btnRefreshUsers.Click += BtnRefreshUsers_Click;

            _btnDeleteUser = new Button { Text = "Delete Selected", Location = new System.Drawing.Point(140, 10), Width = 120, Height = 30, Enabled = false, ForeColor = System.Drawing.Color.Red };
            _btnDeleteUser.Click += BtnDeleteUser_Click;

            // AutoGenerateColumns is off, so only the six columns declared below appear, each
            // bound by DataPropertyName to the property of the same name on the bound user
            // objects.
            _gridUsers = new DataGridView 
            { 
                Location = new System.Drawing.Point(10, 50), 
                Size = new System.Drawing.Size(850, 550), 
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ReadOnly = true,
                AutoGenerateColumns = false
            };

            // Define Columns
            _gridUsers.Columns.Add("EnrollNumber", "User ID");
            _gridUsers.Columns.Add("Name", "Name");
            _gridUsers.Columns.Add("Privilege", "Role");
            _gridUsers.Columns.Add("Password", "Password");
            _gridUsers.Columns.Add("CardNumber", "Card No");
            _gridUsers.Columns.Add("Enabled", "Active");

            // These names must match the properties of the bound objects; a column whose name
            // matches no property stays empty.
            _gridUsers.Columns["EnrollNumber"].DataPropertyName = "EnrollNumber";
            _gridUsers.Columns["Name"].DataPropertyName = "Name";
            _gridUsers.Columns["Privilege"].DataPropertyName = "Privilege";
            _gridUsers.Columns["Password"].DataPropertyName = "Password";
            _gridUsers.Columns["CardNumber"].DataPropertyName = "CardNumber";
            _gridUsers.Columns["Enabled"].DataPropertyName = "Enabled";
            
            // A double-click on a row opens the edit dialog for that user.
            _gridUsers.CellDoubleClick += GridUsers_CellDoubleClick;

            panel.Controls.AddRange(new Control[] { _btnRefreshUsers, _btnDeleteUser, _gridUsers });
            _tabUsers.Controls.Add(panel);
        }

        /// <summary>
        /// Builds the attendance grid and loads stored records straight away, which is why it runs
        /// after the logs tab exists.
        /// </summary>
        private void BuildAttendanceTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            
            _btnRefreshAttendance = new Button { Text = "Reload History", Location = new System.Drawing.Point(10, 10), Width = 120, Height = 30 };
            // Reloading reads local storage again; it does not contact the device.
            _btnRefreshAttendance.Click += (s, e) => LoadAttendanceHistory();

            var btnClear = new Button { Text = "Clear History", Location = new System.Drawing.Point(140, 10), Width = 120, Height = 30, ForeColor = System.Drawing.Color.Red };
            btnClear.Click += BtnClearHistory_Click;

            _gridAttendance = new DataGridView 
            { 
                Location = new System.Drawing.Point(10, 50), 
                Size = new System.Drawing.Size(850, 550), 
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true,
                AutoGenerateColumns = false
            };

            _gridAttendance.Columns.Add("EnrollNumber", "User ID");
            _gridAttendance.Columns.Add("Time", "Time");
            _gridAttendance.Columns.Add("VerifyMode", "Verify Mode");
            _gridAttendance.Columns.Add("InOutMode", "Type");

            _gridAttendance.Columns["EnrollNumber"].DataPropertyName = "EnrollNumber";
            _gridAttendance.Columns["Time"].DataPropertyName = "Time";
            _gridAttendance.Columns["VerifyMode"].DataPropertyName = "VerifyMode";
            _gridAttendance.Columns["InOutMode"].DataPropertyName = "InOutMode";

            panel.Controls.AddRange(new Control[] { _btnRefreshAttendance, btnClear, _gridAttendance });
            _tabAttendance.Controls.Add(panel);
            
            // Initial Load
            LoadAttendanceHistory();
        }

        /// <summary>
        /// After confirmation, empties the store of attendance records, then reloads the grid and
        /// the stats from it.
        /// </summary>
        private void BtnClearHistory_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear the attendance history?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var storage = new StorageService();
                storage.ClearLogs();
                LoadAttendanceHistory();
                UpdateStats();
            }
        }

        /// <summary>
        /// Builds the on-screen log list; Log inserts each new message at the top.
        /// </summary>
        private void BuildLogsTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            _btnClearLogs = new Button { Text = "Clear Logs", Location = new System.Drawing.Point(10, 10), Width = 100 };
            // Clears only the on-screen list; entries already queued in the buffer are still
            // uploaded.
            _btnClearLogs.Click += (s, e) => _lstLogs.Items.Clear();

            _lstLogs = new ListBox 
            { 
                Location = new System.Drawing.Point(10, 50), 
                Size = new System.Drawing.Size(850, 550), 
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Font = new System.Drawing.Font("Consolas", 10F)
            };

            panel.Controls.AddRange(new Control[] { _btnClearLogs, _lstLogs });
            _tabLogs.Controls.Add(panel);
        }

        /// <summary>
        /// Fills the fields from the current config; nothing is written until Save is pressed.
        /// </summary>
        private void BuildSettingsTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            
            var lblPort = new Label { Text = "Agent Port (Local API):", Location = new System.Drawing.Point(20, 20), AutoSize = true };
            _txtAgentPort = new TextBox { Text = _configService.CurrentConfig.AgentPort.ToString(), Location = new System.Drawing.Point(20, 45), Width = 100 };

            var lblUrl = new Label { Text = "Backend URL (Laravel):", Location = new System.Drawing.Point(20, 80), AutoSize = true };
            _txtBackendUrl = new TextBox { Text = _configService.CurrentConfig.BackendUrl, Location = new System.Drawing.Point(20, 105), Width = 300 };

            var lblApiKey = new Label { Text = "API Key (School Key):", Location = new System.Drawing.Point(20, 140), AutoSize = true };
            _txtApiKey = new TextBox { Text = _configService.CurrentConfig.ApiKey, Location = new System.Drawing.Point(20, 165), Width = 300 };

            var lblInterval = new Label { Text = "Sync Interval (Minutes):", Location = new System.Drawing.Point(20, 200), AutoSize = true };
            _txtSyncInterval = new TextBox { Text = _configService.CurrentConfig.SyncIntervalMinutes.ToString(), Location = new System.Drawing.Point(20, 225), Width = 100 };

            _chkAutoSync = new CheckBox { Text = "Enable Automatic Sync", Location = new System.Drawing.Point(140, 225), AutoSize = true, Checked = _configService.CurrentConfig.AutoSyncEnabled };

            _btnSaveSettings = new Button { Text = "Save Settings", Location = new System.Drawing.Point(20, 270), Width = 150, Height = 40, BackColor = System.Drawing.Color.LightBlue };
            // Both numeric fields must parse, or nothing is saved and an error dialog appears.
            // After saving, the sync service is stopped and started again so it picks up the new
            // interval and auto-sync flag.
            _btnSaveSettings.Click += (s, e) => 
            {
                if (int.TryParse(_txtAgentPort.Text, out int port) && int.TryParse(_txtSyncInterval.Text, out int interval))
                {
                    _configService.CurrentConfig.AgentPort = port;
                    _configService.CurrentConfig.BackendUrl = _txtBackendUrl.Text;
                    _configService.CurrentConfig.ApiKey = _txtApiKey.Text;
                    _configService.CurrentConfig.SyncIntervalMinutes = interval;
                    _configService.CurrentConfig.AutoSyncEnabled = _chkAutoSync.Checked;
                    _configService.SaveConfig(_configService.CurrentConfig);
                    
                    _syncService.Stop();
                    _syncService.Start();
                    MessageBox.Show("Settings saved. Auto-Sync updated.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Invalid Number Format.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            panel.Controls.AddRange(new Control[] { lblPort, _txtAgentPort, lblUrl, _txtBackendUrl, lblApiKey, _txtApiKey, lblInterval, _txtSyncInterval, _chkAutoSync, _btnSaveSettings });
            _tabSettings.Controls.Add(panel);
        }

        /// <summary>
        /// Runs on a thread-pool thread so the device query does not block the UI, and marshals
        /// each label change back with Invoke. Labels whose handle does not exist yet are skipped,
        /// and any exception is swallowed, leaving the cards as they were.
        /// </summary>
        private void UpdateStats()
        {
            Task.Run(() => 
            {
                try 
                {
                    // Check Device
                    if (_deviceManager.IsConnected)
                    {
                        int userCount = _deviceManager.GetUserCount();
                        if (_lblStatsUsers.IsHandleCreated)
                                _lblStatsUsers.Invoke((Action)(() => _lblStatsUsers.Text = userCount.ToString()));
                    }
                    else
                    {
                        if (_lblStatsUsers.IsHandleCreated)
                            _lblStatsUsers.Invoke((Action)(() => _lblStatsUsers.Text = "-"));
                    }

                    // Check Logs
                    var storage = new StorageService();
                    var logs = storage.GetLogs();
                    // Uses the same Year > 2000 filter as LoadAttendanceHistory, so the card count
                    // matches the rows the attendance grid shows.
                    var count = logs.Count(l => l.Time.Year > 2000);
                        if (_lblStatsLogs.IsHandleCreated)
                            _lblStatsLogs.Invoke((Action)(() => _lblStatsLogs.Text = count.ToString()));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Test and download stay enabled in both states; only refreshing and deleting users depend
        /// on a live connection.
        /// </summary>
        private void SetConnectionState(bool connected)
        {
            _btnConnect.Enabled = true; // Always allow re-connect
            _btnDownloadLogs.Enabled = true;
            _btnRefreshUsers.Enabled = connected;
            _btnDeleteUser.Enabled = connected;
            _lblStatus.Text = connected ? "Online" : "Ready";
            _lblStatus.ForeColor = connected ? System.Drawing.Color.Green : System.Drawing.Color.Gray;
        }

        /// <summary>
        /// Reads from the shared device manager, so it downloads from whichever device was last
        /// connected from the dashboard, on the UI thread. Records are saved and the grid reloaded
        /// only when at least one comes back; the stats are refreshed in either case.
        /// </summary>
        private void BtnDownloadLogs_Click(object sender, EventArgs e)
        {
            Log("Downloading logs...");
            var logs = _deviceManager.DownloadAttendanceLogs();
            Log($"Downloaded {logs.Count} logs.");
            
            if (logs.Count > 0)
            {
                var storage = new StorageService();
                storage.SaveLogs(logs);
                LoadAttendanceHistory(); // Refresh grid
            }
            UpdateStats();
        }

        /// <summary>
        /// Reads every stored record, drops those dated in the year 2000 or earlier, and sorts
        /// newest first by comparing b to a. For example, records at 08:00 and 09:00 on the same
        /// day show 09:00 on top.
        /// </summary>
        private void LoadAttendanceHistory()
        {
            try 
            {
                var storage = new StorageService();
                var logs = storage.GetLogs();
                // Filter out invalid dates (like 2000-01-01)
                logs = logs.FindAll(l => l.Time.Year > 2000);
                logs.Sort((a, b) => b.Time.CompareTo(a.Time));
                
                // Setting the data source to null first makes the grid rebind fully to the new
                // list.
                _gridAttendance.DataSource = null;
                _gridAttendance.DataSource = logs;
                Log($"Loaded {logs.Count} historical logs.");
            }
            catch (Exception ex) { Log("Error loading history: " + ex.Message); }
        }

        /// <summary>
        /// Async void so it can serve as a click handler and also be called directly after edits
        /// and deletes. GetAllUsers runs on the thread pool, and the await resumes on the UI
        /// thread, so binding the grid and setting the label need no Invoke. The finally block
        /// re-enables the button even when the fetch throws.
        /// </summary>
        private async void BtnRefreshUsers_Click(object sender, EventArgs e)
        {
            Log("Fetching users...");
            _btnRefreshUsers.Enabled = false;
            try
            {
                var users = await Task.Run(() => _userManager.GetAllUsers());
                
                // Bind Data
                _gridUsers.DataSource = users;
                
                Log($"Fetched {users.Count} users.");
                // Updates the users card with the count just fetched rather than waiting for
                // UpdateStats.
                _lblStatsUsers.Text = users.Count.ToString();
            }
            catch (Exception ex)
            {
                Log($"Error fetching users: {ex.Message}");
            }
            finally
            {
                _btnRefreshUsers.Enabled = true;
            }
        }

        /// <summary>
        /// Takes the enroll number from the selected row; a null or empty value returns before the
        /// confirmation dialog appears.
        /// </summary>
        private void BtnDeleteUser_Click(object sender, EventArgs e)
        {
            if (_gridUsers.SelectedRows.Count == 0) return;
            var enroll = _gridUsers.SelectedRows[0].Cells["EnrollNumber"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(enroll)) return;

            if (MessageBox.Show($"Delete user {enroll}?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                if (_userManager.DeleteUser(enroll))
                {
                    Log($"User {enroll} deleted.");
                    // Reloads the grid from the device after a delete; the handler does not use
                    // its null arguments.
                    BtnRefreshUsers_Click(null, null);
                }
                else
                {
                    MessageBox.Show("Failed to delete user.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Row index -1 is the header row. The row's bound UserInfo goes to the edit dialog, and on
        /// OK that same object is sent to SetUserInfo. A failed write shows an error and skips the
        /// refresh.
        /// </summary>
        private void GridUsers_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            var user = _gridUsers.Rows[e.RowIndex].DataBoundItem as UserInfo;
            if (user == null) return;

            using (var form = new EditUserForm(user))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    Log($"Updating user {user.EnrollNumber}...");
                    if (_userManager.SetUserInfo(user))
                    {
                        Log($"User {user.Name} updated successfully.");
                        BtnRefreshUsers_Click(null, null); // Refresh grid
                    }
                    else
                    {
                        MessageBox.Show("Failed to update user on device.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void BtnSaveSettings_Click(object sender, EventArgs e)
        {
            if (int.TryParse(_txtAgentPort.Text, out int port))
            {
                _configService.CurrentConfig.AgentPort = port;
            }
            _configService.CurrentConfig.ApiKey = _txtApiKey.Text;
            _configService.SaveConfig(_configService.CurrentConfig);
            MessageBox.Show("Settings saved. Please restart the application to apply changes.", "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// While the server listens, shows the listening URL and the configured key in blue;
        /// otherwise shows "STOPPED" in red.
        /// </summary>
        private void UpdateApiLabel()
        {
            var text = _apiServer.IsListening 
                ? $"API Server: Running ({_apiServer.ListeningUrl}) [Key: {_configService.CurrentConfig.ApiKey}]" 
                : "API Server: STOPPED";
            _lblApiStatus.Text = text;
            _lblApiStatus.ForeColor = _apiServer.IsListening ? System.Drawing.Color.Blue : System.Drawing.Color.Red;
        }

        /// <summary>
        /// Replaces the whole configured device list with the backend's list, saves it and redraws
        /// the grid. A null reply changes nothing and shows no message, and any exception is logged
        /// and shown in a dialog.
        /// </summary>
        private async Task SyncConfigAsync()
        {
            Log("Fetching config from backend...");
            try 
            {
                var config = await _agentClient.FetchConfigAsync();
                if (config != null)
                {
                    _configService.CurrentConfig.Devices = config.devices;
                    _configService.SaveConfig(_configService.CurrentConfig);
                    
                    LoadDevicesToGrid();
                    Log($"Config synced. Loaded {config.devices.Count} devices.");
                    MessageBox.Show($"Successfully synced {config.devices.Count} devices from server.", "Sync Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Log($"Sync Error: {ex.Message}");
                MessageBox.Show($"Failed to connect to backend: {ex.Message}", "Sync Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The first flush happens 30 seconds after start-up, and one follows every 30 seconds
        /// after that.
        /// </summary>
        private void InitializeLogSync()
        {
            _logSyncTimer = new System.Windows.Forms.Timer();
            _logSyncTimer.Interval = 30000; // 30 seconds
            _logSyncTimer.Tick += async (s, e) => await FlushLogsAsync();
            _logSyncTimer.Start();
        }

        /// <summary>
        /// Copies and empties the buffer inside the lock, then uploads outside it, so Log never
        /// waits on the network call. With an empty buffer, batch stays null and nothing is sent.
        /// A batch the backend did not take goes back to the front of the buffer for the next
        /// flush.
        /// </summary>
        private async Task FlushLogsAsync()
        {
            List<SystemLog>? batch = null;
            lock (_logBuffer)
            {
                if (_logBuffer.Count > 0)
                {
                    batch = new List<SystemLog>(_logBuffer);
                    _logBuffer.Clear();
                }
            }

            if (batch != null && batch.Count > 0)
            {
                if (!await _agentClient.PushSystemLogsAsync(batch))
                    lock (_logBuffer) _logBuffer.InsertRange(0, batch);
            }
        }

        /// <summary>
        /// Callable from any thread: off the UI thread, it re-runs itself synchronously through
        /// Invoke and returns, so the list box and the buffer are each written once, by the
        /// UI-thread call.
        /// </summary>
        private void Log(string message)
        {
            // Full date and time for the uploaded entry; the on-screen line shows only the time of
            // day.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

            if (_lstLogs.InvokeRequired)
            {
                _lstLogs.Invoke(new Action(() => Log(message)));
                return;
            }
            else
            {
                _lstLogs.Items.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
            }

            // Store for Remote Sync
            string level = "info";
            // Sets the level from the message text, case-sensitively. For example, "Failed to
            // connect to ..." and "Sync Error: ..." become error, a message containing "Warning"
            // becomes warning, and anything else is info.
            if (message.Contains("Error") || message.Contains("Failed")) level = "error";
            else if (message.Contains("Warning")) level = "warning";

            // Locked because FlushLogsAsync drains the same list on the timer.
            lock (_logBuffer)
            {
                _logBuffer.Add(new SystemLog
                {
                    level = level,
                    message = message,
                    timestamp = timestamp
                });
            }
        }
    }
}
