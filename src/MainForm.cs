/*
 * Runs the bridge as a tray application made of a hidden settings window, a tray icon menu, the
 * local WebSocket server, the rig service and a UI-thread poll timer. On each tick the rig status
 * is read, broadcast to all clients and shown on the status label. Inbound WebSocket commands are
 * applied to the rig and answered with an acknowledgement broadcast. Settings flow from the input
 * controls into the shared settings store, which the start routine reads for port, rig number and
 * poll interval. The app exits only through the tray menu, because closes by the user are turned
 * into hides.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// Main tray app window:
    /// - Tray icon with Configuration/Help/Exit
    /// - Configuration: WebSocket port, OmniRig rig number, poll interval
    /// - Background loop: OmniRig polling -> WebSocket broadcast
    /// - Inbound commands: WebSocket -> OmniRig apply
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly LocalWebSocketServer _wsServer;
        private readonly OmniRigService _omniRig;
        private readonly Timer _pollTimer;
        private readonly DebugLogForm _debugForm;
        /// <summary>
        /// Starts at MinValue so that the very first poll tick is logged.
        /// </summary>
        private DateTime _lastStatusLogAt = DateTime.MinValue;

        private TextBox _txtPort;
        private ComboBox _cmbRig;
        private TextBox _txtPoll;
        private CheckBox _chkAutoStart;
        private Label _lblServer;
        private Label _lblRig;
        private Button _btnApply;
        private Button _btnRestart;
        private Button _btnHide;

        public MainForm()
        {
            Text = "EvlaVex OmniRig Bridge";
            Width = 430;
            Height = 290;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // The controls must exist before LoadSettingsToUi fills them and before any status
            // label is written.
            BuildUi();

            _omniRig = new OmniRigService();
            // The server calls HandleCommandAsync from its own client tasks, so that handler runs
            // off the UI thread.
            _wsServer = new LocalWebSocketServer(HandleCommandAsync);
            // Created before the first LogDebug call, because LogDebug skips lines while this
            // field is still null.
            _debugForm = new DebugLogForm();

            // This is a WinForms timer, so ticks run on the UI thread and can set labels directly.
            _pollTimer = new Timer();
            _pollTimer.Tick += PollTimerOnTick;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Configuration", null, (_, __) => ShowConfig());
            menu.Items.Add("Debug", null, (_, __) => ShowDebug());
            menu.Items.Add("Help", null, (_, __) => new HelpForm().Show());
            menu.Items.Add("Exit", null, (_, __) => ExitApplication());

            _notifyIcon = new NotifyIcon
            {
                Icon = GetAppIcon(),
                Text = "EvlaVex OmniRig Bridge",
                Visible = true,
                ContextMenuStrip = menu
            };
            _notifyIcon.DoubleClick += (_, __) => ShowConfig();
            _notifyIcon.BalloonTipTitle = "EvlaVex OmniRig Bridge";
            _notifyIcon.BalloonTipText = "Running in tray. Double-click to configure.";
            _notifyIcon.ShowBalloonTip(3000);
            LogDebug("Application started.");

            Icon = GetAppIcon();
            ShowIcon = true;

            // Settings are loaded into the controls before auto-start because StartOrRestartServer
            // saves whatever the controls hold before it reads the store.
            LoadSettingsToUi();
            if (AppSettings.Default.AutoStartServer)
                StartOrRestartServer();

            // The window hides as soon as it is first shown, so the app starts as a tray icon
            // only.
            Shown += (_, __) => HideToTray();
            FormClosing += OnFormClosing;
        }

        private void BuildUi()
        {
            var lblPort = new Label { Left = 16, Top = 24, Width = 170, Text = "WebSocket Port" };
            _txtPort = new TextBox { Left = 200, Top = 20, Width = 180 };

            var lblRig = new Label { Left = 16, Top = 58, Width = 170, Text = "OmniRig Rig (1 or 2)" };
            _cmbRig = new ComboBox { Left = 200, Top = 54, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbRig.Items.AddRange(new object[] { "1", "2" });

            var lblPoll = new Label { Left = 16, Top = 92, Width = 170, Text = "Poll Interval (ms)" };
            _txtPoll = new TextBox { Left = 200, Top = 88, Width = 180 };

            _chkAutoStart = new CheckBox { Left = 16, Top = 122, Width = 300, Text = "Auto-start server on launch" };

            _lblServer = new Label { Left = 16, Top = 154, Width = 390, Text = "Server: stopped", ForeColor = Color.DarkRed };
            _lblRig = new Label { Left = 16, Top = 178, Width = 390, Text = "OmniRig: not connected", ForeColor = Color.DarkRed };

            _btnApply = new Button { Left = 16, Top = 210, Width = 120, Text = "Save" };
            _btnApply.Click += (_, __) => SaveSettings();

            _btnRestart = new Button { Left = 146, Top = 210, Width = 120, Text = "Restart Server" };
            _btnRestart.Click += (_, __) => StartOrRestartServer();

            _btnHide = new Button { Left = 276, Top = 210, Width = 104, Text = "Hide" };
            _btnHide.Click += (_, __) => HideToTray();

            Controls.Add(lblPort);
            Controls.Add(_txtPort);
            Controls.Add(lblRig);
            Controls.Add(_cmbRig);
            Controls.Add(lblPoll);
            Controls.Add(_txtPoll);
            Controls.Add(_chkAutoStart);
            Controls.Add(_lblServer);
            Controls.Add(_lblRig);
            Controls.Add(_btnApply);
            Controls.Add(_btnRestart);
            Controls.Add(_btnHide);
        }

        private void LoadSettingsToUi()
        {
            _txtPort.Text = AppSettings.Default.WebSocketPort.ToString();
            _cmbRig.SelectedItem = AppSettings.Default.RigNumber.ToString();
            _txtPoll.Text = AppSettings.Default.PollIntervalMs.ToString();
            _chkAutoStart.Checked = AppSettings.Default.AutoStartServer;
        }

        private void SaveSettings()
        {
            int port;
            // Each field is checked in turn, and the first invalid one shows a warning and returns
            // with nothing saved. A port of 80, for example, is rejected before rig or poll
            // interval are looked at.
            if (!int.TryParse(_txtPort.Text.Trim(), out port) || port < 1024 || port > 65535)
            {
                MessageBox.Show("Invalid WebSocket port (1024-65535).", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int rig;
            // SelectedItem is null when nothing is chosen; Convert.ToString then gives an empty
            // string, TryParse fails and the rig is reported invalid.
            if (!int.TryParse(Convert.ToString(_cmbRig.SelectedItem), out rig) || (rig != 1 && rig != 2))
            {
                MessageBox.Show("Invalid rig number (1 or 2).", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int poll;
            if (!int.TryParse(_txtPoll.Text.Trim(), out poll) || poll < 50 || poll > 5000)
            {
                MessageBox.Show("Invalid poll interval (50-5000 ms).", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            AppSettings.Default.WebSocketPort = port;
            AppSettings.Default.RigNumber = rig;
            AppSettings.Default.PollIntervalMs = poll;
            AppSettings.Default.AutoStartServer = _chkAutoStart.Checked;
            AppSettings.Default.Save();

            MessageBox.Show("Settings saved.", "EvlaVex OmniRig Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void StartOrRestartServer()
        {
            // Valid values that were typed but not saved are stored first, and an invalid field
            // keeps its previously stored value instead of blocking the restart.
            SaveSettingsSilently();

            try
            {
                _wsServer.Start(AppSettings.Default.WebSocketPort);
                _lblServer.Text = $"Server: ws://localhost:{AppSettings.Default.WebSocketPort}/";
                _lblServer.ForeColor = Color.DarkGreen;
                LogDebug($"WebSocket server started on ws://localhost:{AppSettings.Default.WebSocketPort}/");
            }
            catch (Exception ex)
            {
                _lblServer.Text = "Server: error - " + ex.Message;
                _lblServer.ForeColor = Color.DarkRed;
                LogDebug("WebSocket server start error: " + ex.Message);
                // If the server cannot bind, this returns before the rig connection or the poll
                // timer is started.
                return;
            }

            // A failed connection still goes on to start polling, so status frames keep flowing
            // and the label follows each tick's Connected flag.
            var ok = _omniRig.Connect(AppSettings.Default.RigNumber);
            if (!ok)
            {
                _lblRig.Text = "OmniRig: " + (_omniRig.LastError ?? "not connected");
                _lblRig.ForeColor = Color.DarkRed;
                LogDebug("OmniRig connect failed: " + (_omniRig.LastError ?? "unknown"));
            }
            else
            {
                _lblRig.Text = "OmniRig: connected (Rig " + AppSettings.Default.RigNumber + ")";
                _lblRig.ForeColor = Color.DarkGreen;
                LogDebug("OmniRig connected on Rig " + AppSettings.Default.RigNumber);
            }

            // Setting Interval on a running timer applies the new period, so a restart picks up a
            // changed poll value.
            _pollTimer.Interval = AppSettings.Default.PollIntervalMs;
            _pollTimer.Start();
            LogDebug("Poll interval set to " + AppSettings.Default.PollIntervalMs + " ms.");
        }

        private void SaveSettingsSilently()
        {
            int port;
            if (int.TryParse(_txtPort.Text.Trim(), out port) && port >= 1024 && port <= 65535)
                AppSettings.Default.WebSocketPort = port;

            int rig;
            if (int.TryParse(Convert.ToString(_cmbRig.SelectedItem), out rig) && (rig == 1 || rig == 2))
                AppSettings.Default.RigNumber = rig;

            int poll;
            if (int.TryParse(_txtPoll.Text.Trim(), out poll) && poll >= 50 && poll <= 5000)
                AppSettings.Default.PollIntervalMs = poll;

            // Auto-start has no range to check, so it is always copied, and Save runs even when
            // every numeric field was rejected.
            AppSettings.Default.AutoStartServer = _chkAutoStart.Checked;
            AppSettings.Default.Save();
        }

        private async System.Threading.Tasks.Task HandleCommandAsync(JObject json)
        {
            // Accept both lowercase and capitalized field names.
            var cmd = (json["command"] ?? json["Command"])?.ToString();
            var value = json["value"] ?? json["Value"];
            // The command is logged before execution, so a command that throws still leaves a
            // trace; the server's client task swallows that exception.
            LogDebug("WS CMD <- " + cmd + " value=" + (value == null ? "null" : value.ToString(Newtonsoft.Json.Formatting.None)));

            // A missing value or a JSON null reaches ExecuteCommand as null. Any other token is
            // converted by Json.NET, so true arrives as a boxed bool and 14074000 as a boxed
            // number. The command itself is null when neither field name is present.
            var result = _omniRig.ExecuteCommand(cmd, value?.Type == JTokenType.Null ? null : value?.ToObject<object>());

            // ACK broadcast to all connected clients.
            var ack = new
            {
                Frame = "OmniRigAck",
                Command = cmd,
                Success = string.Equals(result, "OK", StringComparison.OrdinalIgnoreCase),
                Message = result,
                DateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            // Success is true only when the result equals OK in any letter case, so "ok" counts;
            // any other text gives false and is passed on as Message.
            _wsServer.Broadcast(ack);
            LogDebug("WS ACK -> " + cmd + " success=" + string.Equals(result, "OK", StringComparison.OrdinalIgnoreCase) + " message=" + result);

            // All the work above is synchronous, and this line only satisfies the Task-returning
            // callback signature.
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private void PollTimerOnTick(object sender, EventArgs e)
        {
            var status = _omniRig.ReadStatus();
            // Every tick broadcasts, whether or not the rig is connected.
            _wsServer.Broadcast(status);

            var now = DateTime.UtcNow;
            // Logging is throttled to once per second, so at the 100 ms default about one tick in
            // ten is logged.
            if ((now - _lastStatusLogAt).TotalSeconds >= 1.0)
            {
                _lastStatusLogAt = now;
                LogDebug("STATUS -> connected=" + status.Connected +
                         " rig=" + status.Rig +
                         " freqA=" + (status.FreqA?.ToString() ?? "null") +
                         " mode=" + (status.Mode ?? "null"));
            }

            // The label is refreshed on every tick, so it shows the latest read rather than the
            // result of the connect attempt.
            if (status.Connected)
            {
                _lblRig.Text = "OmniRig: connected (Rig " + status.Rig + ")";
                _lblRig.ForeColor = Color.DarkGreen;
            }
            else
            {
                _lblRig.Text = "OmniRig: " + (status.Error ?? "not connected");
                _lblRig.ForeColor = Color.DarkRed;
            }
        }

        private void ShowConfig()
        {
            // Showing the window is not enough after HideToTray; it is also restored, put back in
            // the taskbar and brought to the front.
            base.Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        private void ShowDebug()
        {
            _debugForm.Show();
            _debugForm.WindowState = FormWindowState.Normal;
            _debugForm.Activate();
        }

        private void LogDebug(string message)
        {
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " | " + message;
            if (_debugForm != null && !_debugForm.IsDisposed)
                _debugForm.Append(line);
        }

        private static Icon GetAppIcon()
        {
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        private void HideToTray()
        {
            Hide();
            ShowInTaskbar = false;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // App remains in tray; user must use tray menu Exit.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
        }

        private void ExitApplication()
        {
            // The timer stops before the server so that no tick broadcasts into a server that is
            // shutting down.
            _pollTimer?.Stop();
            // Stop can block the UI thread for up to 300 ms per open client.
            _wsServer?.Stop();

            try { _debugForm?.Close(); } catch { }

            _notifyIcon.Visible = false;
            // Disposing the tray icon removes it from the notification area right away.
            _notifyIcon.Dispose();
            // Exit closes the open forms with a close reason other than UserClosing, so
            // OnFormClosing lets this window close.
            Application.Exit();
        }
    }
}
