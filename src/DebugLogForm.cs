/*
 * Shows log lines in a read-only, green-on-black text box that other code feeds through Append
 * from any thread. Append moves to the UI thread when needed, keeps the view scrolled to the
 * newest line and caps the text size. When the user closes the window it is only hidden, so the
 * same instance and its text last until the application exits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// Simple non-blocking debug log window.
    /// Close button hides the window (app keeps running in tray).
    /// </summary>
    internal sealed class DebugLogForm : Form
    {
        private readonly RichTextBox _logBox;

        public DebugLogForm()
        {
            Text = "EvlaVex OmniRig Bridge - Debug";
            Width = 900;
            Height = 520;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = GetAppIcon();
            ShowIcon = true;

            _logBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Consolas", 9.5f),
                WordWrap = false,
                BackColor = Color.Black,
                ForeColor = Color.LightGreen
            };

            var clearButton = new Button
            {
                Text = "Clear",
                Dock = DockStyle.Top,
                Height = 30
            };
            clearButton.Click += (_, __) => _logBox.Clear();

            // The fill control is added before the top-docked button because WinForms docks
            // later-added controls first, so the button takes its 30 pixels at the top and the log
            // fills the rest.
            Controls.Add(_logBox);
            Controls.Add(clearButton);

            // Create the handles now, so that Append keeps lines logged before the window is first shown.
            _ = Handle;
            _ = _logBox.Handle;

            FormClosing += OnFormClosing;
        }

        public void Append(string message)
        {
            // Lines that arrive after disposal, or before a handle exists, are dropped rather than
            // throwing.
            if (IsDisposed || !_logBox.IsHandleCreated)
                return;

            if (InvokeRequired)
            {
                // Re-enters Append on the UI thread without waiting, so a background caller never
                // blocks on the UI.
                BeginInvoke(new Action<string>(Append), new object[] { message });
                return;
            }

            _logBox.AppendText(message + Environment.NewLine);
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.ScrollToCaret();

            // Keeps only the newest 250000 characters; at 250040 characters, for example, the
            // first 40 are cut.
            if (_logBox.TextLength > 250000)
            {
                _logBox.Text = _logBox.Text.Substring(_logBox.TextLength - 250000);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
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
    }
}
