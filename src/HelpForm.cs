using System.Drawing;
using System.Windows.Forms;

namespace EvlaVex.OmniRigBridge
{
    internal sealed class HelpForm : Form
    {
        public HelpForm()
        {
            Text = "EvlaVex OmniRig Bridge - Help";
            Width = 760;
            Height = 540;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = GetAppIcon();
            ShowIcon = true;

            // The text is a verbatim string, so each doubled quote shows as a single quote and the
            // layout appears exactly as written.
            var body = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Consolas", 10f),
                Text =
@"EvlaVex OmniRig Bridge v1

This app runs in system tray and exposes a local WebSocket for EvlaVex.

Default WebSocket URL:
  ws://localhost:8084/

Incoming command frames (JSON):
  {""command"":""set_freqa"",""value"":14074000}
  {""command"":""set_freqb"",""value"":14078000}
  {""command"":""set_freq"",""value"":14074000}   // alias generic
  {""command"":""set_mode"",""value"":""USB""}
  {""command"":""set_split"",""value"":true}
  {""command"":""set_ptt"",""value"":false}
  {""command"":""swap_vfo""}
  {""command"":""vfoa""}
  {""command"":""vfob""}
  {""command"":""vfoab""}
  {""command"":""vfoba""}

Broadcast status frame (JSON):
  {
    ""Frame"":""OmniRigStatus"",
    ""Connected"":true,
    ""Rig"":1,
    ""FreqA"":14074000,
    ""FreqB"":14078000,
    ""Mode"":""8388608"",
    ""ModeRaw"":8388608,
    ""ModeText"":""CW"",
    ""Split"":false,
    ""Tx"":false,
    ""Ptt"":false,
    ""DateTime"":1700000000,
    ""Source"":""OmniRig""
  }

Notes:
- OmniRig must be installed and rig profile configured.
- WebSocket is local (localhost) by design.
- If config changes (port/rig/poll), restart server from config panel.
"
            };

            Controls.Add(body);
        }

        private static Icon GetAppIcon()
        {
            try
            {
                // Falls back to the generic application icon if extraction returns null or throws.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }
    }
}
