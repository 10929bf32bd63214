using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Integration.RaspberryPi.PIO;
using Xunit;

public class PioCycleReconstructorTests
{
	/// <summary>
	/// A PIO block of four state machines as the debug port sees it: SMx_INSTR reads the program at
	/// SMx_ADDR, a write runs the instruction (a JMP moves SMx_ADDR, a WAIT stalls), GPIO_IN and the
	/// GPIOx_CTRL registers are plain words.
	/// </summary>
	class FakePio : ILegacyMemoryAccessor
	{
		public const uint Base = 0x50200000;
		public readonly Dictionary<ulong, uint> Words = new Dictionary<ulong, uint>();
		public readonly ushort[] Program = new ushort[32];
		public readonly List<uint> Executed = new List<uint>();
		public readonly List<KeyValuePair<ulong, uint>> Writes = new List<KeyValuePair<ulong, uint>>();

		public FakePio()
		{
			Words[Base + 0x44] = 4 << 8;
		}

		static ulong Sm(int sm, int register) => Base + 0xc8 + (ulong)(sm * 0x18 + register);

		public byte[] ReadMemory3(ulong address, int size, bool forced = false)
		{
			for (int sm = 0; sm < 4; sm++)
				if (address == Sm(sm, 0x10))
					return BitConverter.GetBytes((uint)Program[Get(Sm(sm, 0xc)) & 0x1F]);
			return BitConverter.GetBytes(Get(address));
		}

		uint Get(ulong address) => Words.TryGetValue(address, out var v) ? v : 0;

		public void WriteMemory(ulong address, byte[] data)
		{
			uint value = BitConverter.ToUInt32(data, 0);
			Writes.Add(new KeyValuePair<ulong, uint>(address, value));
			for (int sm = 0; sm < 4; sm++)
				if (address == Sm(sm, 0x10))
				{
					Executed.Add(value);
					if ((value >> 13) == 0)
						Words[Sm(sm, 0xc)] = value & 0x1F;
					else if ((value >> 13) == 1)
						Words[Sm(sm, 4)] = Get(Sm(sm, 4)) | 1u << 31;
					return;
				}
			Words[address] = value;
		}

		public void WriteMemoryCount(ulong address, byte[] data, int count) => WriteMemory(address, data);
	}

	[Fact]
	public void StepRunsTheInstructionAtEachPCThenMovesOnAcrossTheWrap()
	{
		var pio = new FakePio();
		// set pins, 1; set pins, 0 with .wrap_target at 0 and .wrap at 1 (EXECCTRL WRAP_TOP = 1, WRAP_BOTTOM = 0).
		pio.Program[0] = 0xE001;
		pio.Program[1] = 0xE000;
		pio.Words[FakePio.Base + 0xcc] = 1 << 12;
		var reconstructor = new CycleReconstructor(null, pio, FakePio.Base);

		var cycles = reconstructor.Step(3, 0x1, null).ToArray();

		Assert.Equal(new uint[] { 1, 0, 1 }, cycles.Select(c => c.ForSM[0].PC));
		Assert.All(cycles, c => Assert.Equal(PioStepOutcome.Stepped, c.Result));
		Assert.All(cycles, c => Assert.False(c.ForSM[1].Active));
		// Each instruction runs, then a JMP to the next address (back to the wrap bottom after address 1).
		Assert.Equal(new uint[] { 0xE001, 0x0001, 0xE000, 0x0000, 0xE001, 0x0001 }, pio.Executed);
	}

	[Fact]
	public void AStepLeavesOutTheDelayAndTheJmpKeepsAMandatorySideSetValue()
	{
		var pio = new FakePio();
		// PINCTRL.SIDESET_COUNT = 1 (mandatory, SIDE_EN clear): set pins, 1 side 1 [3].
		pio.Words[FakePio.Base + 0xdc] = 1u << 29;
		pio.Program[0] = 0xF301;
		pio.Words[FakePio.Base + 0xcc] = 31 << 12;
		var reconstructor = new CycleReconstructor(null, pio, FakePio.Base);

		reconstructor.Step(1, 0x1, null).ToArray();

		Assert.Equal(new uint[] { 0xF001, 0x1001 }, pio.Executed);
	}

	[Fact]
	public void AJumpMovesThePCItselfAndAStalledInstructionStaysAsATimeout()
	{
		var pio = new FakePio();
		pio.Program[0] = 0x0003; // jmp 3
		pio.Program[3] = 0x2020; // wait 0 pin 0: stalls
		var reconstructor = new CycleReconstructor(null, pio, FakePio.Base);

		var cycles = reconstructor.Step(2, 0x1, null).ToArray();

		Assert.Equal(3u, cycles[0].ForSM[0].PC);
		Assert.Equal(PioStepOutcome.Stepped, cycles[0].Result);
		Assert.Equal(3u, cycles[1].ForSM[0].PC);
		Assert.True(cycles[1].ForSM[0].Stalled);
		Assert.Equal(PioStepOutcome.Timeout, cycles[1].Result);
		Assert.Equal(new uint[] { 0x0003, 0x2020 }, pio.Executed);
	}

	[Fact]
	public void OverridesDriveTheInputsDuringTheirCyclesAndThePinsSettingsComeBackAfter()
	{
		var pio = new FakePio();
		const uint gpio5Ctrl = 0x40014004 + 5 * 8;
		pio.Words[gpio5Ctrl] = 0x1F;
		pio.Words[0xd0000004] = 0x20;
		var overrides = new PioSignalOverrideSet(null)
		{
			Overrides = new[] { new VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemPreferences.PIOSignalOverride { Pin = 5, FirstCycle = 1, Values = "01" } },
		};
		var reconstructor = new CycleReconstructor(null, pio, FakePio.Base);

		var cycles = reconstructor.Step(3, 0x1, overrides.CreateRunningCopy(0, 3)).ToArray();

		// Cycle 1 drives GPIO5 low (INOVER = 2), cycles 2 and 3 high (3, the last level holds).
		var ctrlWrites = pio.Writes.Where(w => w.Key == gpio5Ctrl).Select(w => w.Value).ToArray();
		Assert.Equal(new uint[] { 0x2001F, 0x3001F, 0x3001F, 0x1F }, ctrlWrites);
		Assert.Equal(0x20u, cycles[0].RawDataCopy[(int)ObservablePIORegister.PINS_IN]);
		Assert.Equal("GPIO5", overrides.GetComputedSignalOverrides(0, 3).Single().Signal);
		Assert.Equal("011", overrides.GetComputedSignalOverrides(0, 3).Single().NextValuesString);
	}
}
