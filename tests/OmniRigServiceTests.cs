/*
 * Checks OmniRigService against the OmniRig rigs, where Rig 1 is on line with both VFOs at
 * 14074000 in USB mode and Rig 2 reports "Rig is not configured". Commands carry values of mixed
 * types, as JSON would deliver them, and status is read back to see what reached the rig.
 */
using EvlaVex.OmniRigBridge;
using Xunit;

public class OmniRigServiceTests
{
    private static OmniRigService ConnectRig1()
    {
        var service = new OmniRigService();
        Assert.True(service.Connect(1));
        return service;
    }

    [Fact]
    public void Status_reports_what_commands_set()
    {
        var service = ConnectRig1();
        // The values are a long, a string, a bool and a string, so any type whose invariant text
        // parses is accepted.
        Assert.Equal("OK", service.ExecuteCommand("set_freqa", 14074000L));
        Assert.Equal("OK", service.ExecuteCommand("set_freqb", "14078000"));
        Assert.Equal("OK", service.ExecuteCommand("set_mode", "CW"));
        Assert.Equal("OK", service.ExecuteCommand("set_split", true));
        Assert.Equal("OK", service.ExecuteCommand("set_ptt", "true"));

        var status = service.ReadStatus();
        Assert.True(status.Connected);
        Assert.Null(status.Error);
        Assert.Equal(1, status.Rig);
        Assert.Equal(14074000, status.FreqA);
        Assert.Equal(14078000, status.FreqB);
        // 8388608 is 0x800000, the PM_CW_U flag that "CW" maps to, and Mode is that number as
        // text.
        Assert.Equal(8388608, status.ModeRaw);
        Assert.Equal("8388608", status.Mode);
        Assert.Equal("CW", status.ModeText);
        Assert.True(status.Split);
        Assert.True(status.Tx);
        Assert.True(status.Ptt);
    }

    [Fact]
    public void Vfo_commands_swap_and_select_the_vfo_that_set_freq_writes()
    {
        var service = ConnectRig1();
        service.ExecuteCommand("set_freqa", 7074000L);
        service.ExecuteCommand("set_freqb", 14074000L);

        // Upper case shows names ignore case. The swap turns A 7074000 and B 14074000 into A
        // 14074000 and B 7074000.
        Assert.Equal("OK", service.ExecuteCommand("SWAP_VFO", null));
        var status = service.ReadStatus();
        Assert.Equal(14074000, status.FreqA);
        Assert.Equal(7074000, status.FreqB);

        Assert.Equal("OK", service.ExecuteCommand("vfob", null));
        // With VFO B selected, set_freq writes FreqB, so A keeps 14074000 and B becomes 21074000.
        Assert.Equal("OK", service.ExecuteCommand("set_freq", 21074000L));
        status = service.ReadStatus();
        Assert.Equal(14074000, status.FreqA);
        Assert.Equal(21074000, status.FreqB);
    }

    [Fact]
    public void Rig_that_is_not_on_line_reports_its_status_text()
    {
        var service = new OmniRigService();
        Assert.False(service.Connect(2));
        Assert.Equal("Rig is not configured", service.LastError);

        var status = service.ReadStatus();
        Assert.False(status.Connected);
        Assert.Equal(2, status.Rig);
        Assert.Equal("Rig is not configured", status.Error);
        // Frequencies stay null because ReadStatus returns before reading an offline rig.
        Assert.Null(status.FreqA);
        Assert.Equal("Rig is not configured", service.ExecuteCommand("set_freqa", 14074000L));
    }

    [Fact]
    public void Bad_commands_return_their_message_and_change_nothing()
    {
        var service = ConnectRig1();
        var before = service.ReadStatus();

        Assert.Equal("Unknown command: tune", service.ExecuteCommand("tune", null));
        Assert.Equal("Unknown mode: RTTY", service.ExecuteCommand("set_mode", "RTTY"));
        Assert.Equal("Invalid value", service.ExecuteCommand("set_freqa", "14.074 MHz"));
        // Null becomes empty text, which bool.TryParse rejects.
        Assert.Equal("Invalid value", service.ExecuteCommand("set_split", null));

        var after = service.ReadStatus();
        // Matching snapshots show each rejected command returned before writing to the rig.
        Assert.Equal(before.FreqA, after.FreqA);
        Assert.Equal(before.ModeRaw, after.ModeRaw);
        Assert.Equal(before.Split, after.Split);
    }
}
