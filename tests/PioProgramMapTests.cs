using VisualGDB.Integration.RaspberryPi.PIO;
using Xunit;

public class PioProgramMapTests
{
	const string Source = @".program blink
.side_set 1 opt
    pull block          ; wait for a count
.wrap_target
loop:
    set pins, 1 side 0  // on
    jmp x-- loop [3]
    set pins, 0
.wrap

% c-sdk {
static inline void blink_program_init(PIO pio, uint sm) { }
%}

.program echo
public start: out pins, 1
    jmp start
";

	[Fact]
	public void TheProgramIsFoundByItsWrapBoundsAndThePCBecomesItsSourceLine()
	{
		var map = new PioProgramMap();
		map.AddFile("blink.pio", Source.Split('\n'));

		// blink loaded at 28: .wrap_target (index 1) at 29, .wrap (index 3) at 31; PC 30 runs the jmp (opcode 0).
		var location = map.Locate(30, 29, 31, 0x0043);
		Assert.Equal("blink.pio", location.File);
		Assert.Equal(6, location.Line);

		// echo loaded at 10 (no wrap directives: the whole program); PC 10 runs out (opcode 3) on line 15.
		Assert.Equal(15, map.Locate(10, 10, 11, 0x6001).Line);

		// The instruction at the PC is of another kind than the line's: no location.
		Assert.False(map.Locate(30, 29, 31, 0xE001).IsValid);
	}
}
