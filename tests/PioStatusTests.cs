/*
 * Checks how a PIOState, built from a bit mask of state machines and four flags, turns into the
 * listed machine numbers, a status line with icon and labels, and whether stepping and halting are
 * allowed.
 */
using VisualGDB.Integration.RaspberryPi.PIO;
using Xunit;

public class PioStatusTests
{
    [Fact]
    public void HaltedStateMachinesAreListedAndSayWhatResumesThem()
    {
        // Mask 0b0101 has bits 0 and 2 set, so machines #0 and #2 are listed with the plural verb.
        var state = new PIOState(false, 0b0101, true, false, true);

        Assert.Equal("State machines #0, #2 are", state.StateMachineText);
        var line = state.StatusLine;
        Assert.Equal(PIOIcon.Paused, line.Icon);
        Assert.Equal("until CPU is resumed.", line.Label3);
        Assert.True(state.CanStep);
        Assert.True(state.CanHaltPIO);
    }

    [Fact]
    public void WhileTheCpuRunsDebuggingIsOffUnlessTheMachinesPauseWithIt()
    {
        var free = new PIOState(true, 0b1000, false, false, false);
        Assert.Equal(PIOIcon.Cancel, free.StatusLine.Icon);
        Assert.Equal(" disabled.", free.StatusLine.Label2);

        var paused = new PIOState(true, 0b1000, true, true, false);
        Assert.Equal("State machine #3 is ", paused.StatusLine.Label1);
        Assert.Equal(PIOIcon.Paused, paused.StatusLine.Icon);
        Assert.False(paused.CanStep);
    }
}
