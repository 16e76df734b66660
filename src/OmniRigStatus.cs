/*
 * Defines the plain data shapes used on the WebSocket; OmniRigStatus is what each poll tick
 * serializes and broadcasts to clients.
 */
using Newtonsoft.Json.Linq;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// Helper model for incoming WebSocket commands.
    /// </summary>
    internal class WsCommand
    {
        public string Command { get; set; }
        public JToken Value { get; set; }
    }

    /// <summary>
    /// Status payload broadcast to EvlaVex WebSocket clients.
    /// </summary>
    internal class OmniRigStatus
    {
        /// <summary>
        /// Frame and Source default to fixed texts, so every serialized status carries them without
        /// the reader setting them.
        /// </summary>
        public string Frame { get; set; } = "OmniRigStatus";
        public bool Connected { get; set; }
        public string Error { get; set; }
        public long DateTime { get; set; }
        public int Rig { get; set; }

        /// <summary>
        /// Nullable fields stay null when not set, and Json.NET's default settings still write them
        /// out as null.
        /// </summary>
        public long? FreqA { get; set; }
        public long? FreqB { get; set; }
        public string Mode { get; set; }
        public long? ModeRaw { get; set; }
        public string ModeText { get; set; }
        public bool? Split { get; set; }
        public bool? Tx { get; set; }
        public bool? Ptt { get; set; }

        public string Source { get; set; } = "OmniRig";
    }
}
