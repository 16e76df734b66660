/*
 * Wraps one OmniRig rig for the bridge. Connect picks Rig 1 or Rig 2 from one shared OmniRigX
 * object and records why that failed. ReadStatus turns the rig's properties into an OmniRigStatus
 * snapshot. ExecuteCommand maps a command name and a loosely typed value onto rig property writes
 * and returns a reply string. Connect must run first: until it sets _rig, IsOnline is false, so
 * ReadStatus reports only the error and ExecuteCommand refuses. The Modes table works both ways,
 * from names to flags for set_mode and from flags to names for ModeText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OmniRig;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// OmniRig COM client:
    /// - connects to Rig 1 or Rig 2
    /// - reads status frames for the WebSocket broadcast
    /// - applies WebSocket commands to the rig
    /// </summary>
    internal sealed class OmniRigService
    {
        /// <summary>
        /// Keys ignore case, so set_mode takes "usb" as well as "USB". Each flag appears once, so
        /// the reverse lookup in ReadStatus finds at most one name.
        /// </summary>
        private static readonly Dictionary<string, RigParamX> Modes = new Dictionary<string, RigParamX>(StringComparer.OrdinalIgnoreCase)
        {
            { "CW", RigParamX.PM_CW_U },
            { "CW-R", RigParamX.PM_CW_L },
            { "USB", RigParamX.PM_SSB_U },
            { "LSB", RigParamX.PM_SSB_L },
            { "DIG-U", RigParamX.PM_DIG_U },
            { "DIG-L", RigParamX.PM_DIG_L },
            { "AM", RigParamX.PM_AM },
            { "FM", RigParamX.PM_FM }
        };

        private OmniRigX _omniRig;
        private RigX _rig;
        private int _rigNumber;

        public string LastError { get; private set; }

        public bool Connect(int rig)
        {
            _rigNumber = rig;
            // Cleared before the attempt so a failure leaves no rig from an earlier call behind,
            // and IsOnline then stays false.
            _rig = null;
            LastError = null;

            try
            {
                if (_omniRig == null)
                    _omniRig = new OmniRigX();
                // Any number other than 2 selects Rig 1, so Connect(3) talks to Rig 1 while
                // ReadStatus still reports 3.
                _rig = rig == 2 ? _omniRig.Rig2 : _omniRig.Rig1;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }

            if (IsOnline)
                return true;

            // The rig exists but is not on line, so its own status text becomes the error.
            LastError = _rig.StatusStr;
            return false;
        }

        public OmniRigStatus ReadStatus()
        {
            var status = new OmniRigStatus
            {
                Rig = _rigNumber,
                DateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Connected = IsOnline
            };

            if (!status.Connected)
            {
                status.Error = RigError;
                return status;
            }

            var mode = _rig.Mode;
            status.FreqA = _rig.FreqA;
            status.FreqB = _rig.FreqB;
            status.ModeRaw = (long)mode;
            status.Mode = ((long)mode).ToString(CultureInfo.InvariantCulture);
            // A flag missing from the table yields the default pair, so ModeText is null while
            // Mode still carries the number.
            status.ModeText = Modes.FirstOrDefault(m => m.Value == mode).Key;
            status.Split = _rig.Split == RigParamX.PM_SPLITON;
            status.Tx = _rig.Tx == RigParamX.PM_TX;
            // OmniRig has one TX state.
            status.Ptt = status.Tx;
            return status;
        }

        public string ExecuteCommand(string command, object value)
        {
            if (!IsOnline)
                return RigError;

            // Lower-casing makes names case-insensitive. A null command becomes empty and falls to
            // the default reply.
            var name = (command ?? string.Empty).ToLowerInvariant();
            // Values may be a JSON number, a long, a bool or a string; invariant formatting gives
            // one text form to parse. Null becomes empty text, which every parsing branch rejects.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            try
            {
                switch (name)
                {
                    case "set_freqa":
                    case "set_freqb":
                    case "set_freq":
                        int freq;
                        // Only whole numbers within int range pass; "14.074 MHz" returns "Invalid
                        // value" with the rig untouched.
                        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out freq))
                            return "Invalid value";
                        if (name == "set_freqa")
                            _rig.FreqA = freq;
                        else if (name == "set_freqb")
                            _rig.FreqB = freq;
                        else
                            _rig.Freq = freq;
                        break;

                    case "set_mode":
                        RigParamX mode;
                        if (string.IsNullOrEmpty(text))
                            return "Invalid value";
                        if (!Modes.TryGetValue(text, out mode))
                            return "Unknown mode: " + text;
                        _rig.Mode = mode;
                        break;

                    case "set_split":
                    case "set_ptt":
                        bool on;
                        // bool.TryParse takes only "true" or "false" in any case, so a boxed true
                        // (formatted "True") passes while "1" or "on" is refused.
                        if (!bool.TryParse(text, out on))
                            return "Invalid value";
                        if (name == "set_split")
                            _rig.Split = on ? RigParamX.PM_SPLITON : RigParamX.PM_SPLITOFF;
                        else
                            _rig.Tx = on ? RigParamX.PM_TX : RigParamX.PM_RX;
                        break;

                    // The VFO commands ignore the value.
                    case "swap_vfo": _rig.Vfo = RigParamX.PM_VFOSWAP; break;
                    case "vfoa": _rig.Vfo = RigParamX.PM_VFOA; break;
                    case "vfob": _rig.Vfo = RigParamX.PM_VFOB; break;
                    case "vfoab": _rig.Vfo = RigParamX.PM_VFOAB; break;
                    case "vfoba": _rig.Vfo = RigParamX.PM_VFOBA; break;

                    default:
                        return "Unknown command: " + command;
                }

                return "OK";
            }
            catch (Exception ex)
            {
                // A failing rig write comes back as its message, so the caller gets a text reply
                // instead of an exception.
                return ex.Message;
            }
        }

        private bool IsOnline
        {
            // _rig is null before Connect and after a failed creation, hence the check first.
            get { return _rig != null && _rig.Status == RigStatusX.ST_ONLINE; }
        }

        // The rig's own status text, or why there is no rig.
        private string RigError
        {
            // LastError is null if Connect was never called, so the error is null too.
            get { return _rig != null ? _rig.StatusStr : LastError; }
        }
    }
}
