// Stand-in for OmniRig's COM type library (the Windows rig-control server), which cannot run here.
// It keeps the type library's names and values and holds only the members that OmniRigService calls.
// Each rig is a simulated transceiver kept in memory: Rig1 is on line, Rig2 is not configured.

namespace OmniRig
{
    public enum RigParamX
    {
        PM_FREQ = 0x2,
        PM_FREQA = 0x4,
        PM_FREQB = 0x8,
        PM_VFOAB = 0x100,
        PM_VFOBA = 0x200,
        PM_VFOA = 0x800,
        PM_VFOB = 0x1000,
        PM_VFOSWAP = 0x4000,
        PM_SPLITON = 0x8000,
        PM_SPLITOFF = 0x10000,
        PM_RX = 0x200000,
        PM_TX = 0x400000,
        PM_CW_U = 0x800000,
        PM_CW_L = 0x1000000,
        PM_SSB_U = 0x2000000,
        PM_SSB_L = 0x4000000,
        PM_DIG_U = 0x8000000,
        PM_DIG_L = 0x10000000,
        PM_AM = 0x20000000,
        PM_FM = 0x40000000
    }

    public enum RigStatusX
    {
        ST_NOTCONFIGURED = 0,
        ST_DISABLED = 1,
        ST_PORTBUSY = 2,
        ST_NOTRESPONDING = 3,
        ST_ONLINE = 4
    }

    public class OmniRigX
    {
        public RigX Rig1 { get; } = new RigX(RigStatusX.ST_ONLINE, "On-line");
        public RigX Rig2 { get; } = new RigX(RigStatusX.ST_NOTCONFIGURED, "Rig is not configured");
    }

    public class RigX
    {
        private RigParamX _vfo = RigParamX.PM_VFOA;

        public RigX(RigStatusX status, string statusStr)
        {
            Status = status;
            StatusStr = statusStr;
        }

        public RigStatusX Status { get; }
        public string StatusStr { get; }

        public int FreqA { get; set; } = 14074000;
        public int FreqB { get; set; } = 14074000;
        public RigParamX Mode { get; set; } = RigParamX.PM_SSB_U;
        public RigParamX Split { get; set; } = RigParamX.PM_SPLITOFF;
        public RigParamX Tx { get; set; } = RigParamX.PM_RX;

        // Writes the frequency of the VFO in use.
        public int Freq
        {
            set
            {
                if (_vfo == RigParamX.PM_VFOB || _vfo == RigParamX.PM_VFOBA)
                    FreqB = value;
                else
                    FreqA = value;
            }
        }

        // PM_VFOSWAP swaps the two frequencies; any other value selects the VFOs in use.
        public RigParamX Vfo
        {
            get { return _vfo; }
            set
            {
                if (value == RigParamX.PM_VFOSWAP)
                {
                    var freqA = FreqA;
                    FreqA = FreqB;
                    FreqB = freqA;
                }
                else
                {
                    _vfo = value;
                }
            }
        }
    }
}
