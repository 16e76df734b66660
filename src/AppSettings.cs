/*
 * Holds the bridge's four user-scoped settings (WebSocket port, rig number, poll interval,
 * auto-start) as typed properties, each read by casting the value stored under its name. One
 * synchronized instance, exposed as Default, is shared by every caller, and changes stay in memory
 * until Save is called.
 */
using System.Configuration;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// Strongly-typed settings wrapper for user-scoped app config.
    /// Values are persisted in the user profile under the app settings store.
    /// </summary>
    internal sealed class AppSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that concurrent access from several threads is
        /// serialized.
        /// </summary>
        private static readonly AppSettings DefaultInstance =
            (AppSettings)ApplicationSettingsBase.Synchronized(new AppSettings());

        public static AppSettings Default
        {
            get { return DefaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("8084")]
        public int WebSocketPort
        {
            get { return (int)this["WebSocketPort"]; }
            set { this["WebSocketPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int RigNumber
        {
            get { return (int)this["RigNumber"]; }
            set { this["RigNumber"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public int PollIntervalMs
        {
            get { return (int)this["PollIntervalMs"]; }
            set { this["PollIntervalMs"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutoStartServer
        {
            get { return (bool)this["AutoStartServer"]; }
            set { this["AutoStartServer"] = value; }
        }
    }
}
