/*
 * Launches a debug method's GDB stub, a live memory engine and a GDB session against a tester
 * image, then checks that a FLASH patcher can erase and program every page the probed target
 * reports. RunPatcherTest drives the whole sequence: it probes the target, tries a quick test that
 * runs on the device itself, and falls back to a host-driven erase, write and read-back check if
 * that test does not return "0". Status lines and GDB traffic are collected in two instance lists,
 * which SaveGDBLog writes to a per-target log file whether the run passes or throws.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB.Backend;
using GDBController;
using VisualGDBExpressions;
using Microsoft.Win32;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems.Debugging;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.Embedded;

/// <summary>
/// This class contains the functionality that does actual launching and testing of the FLASH patcher.
/// </summary>
public class FlashPatcherTester
{
	/// <summary>
	/// Root working directory; the GDB stub sees it through the SYS:TESTDIR override with forward
	/// slashes.
	/// </summary>
	private string m_WorkDir;
	private string LogRoot;
	private readonly string LogDir;

	/// <summary>
	/// Create a new FlashPatcherTester.
	/// </summary>
	public FlashPatcherTester(string WorkDir)
	{
		// CreateDirectory on the nested repro directory also creates LogRoot, which SaveGDBLog
		// later writes into.
		m_WorkDir = WorkDir;
		LogRoot = Path.Combine(WorkDir, "logs");
		LogDir = Path.Combine(LogRoot, "repro");
		Directory.CreateDirectory(LogDir);
	}

	/// <summary>
	/// Load and configure a debug method from the xml structure.
	/// </summary>
	/// <param name="Reference">Method to load</param>
	BSPEngine.ConfiguredDebugMethod LoadDebugMethodFromXML(BSPEngine.DebugMethodReference Reference)
	{
		// Lists the debug methods the manager offers for a bare LoadedBSP and returns a
		// ConfiguredDebugMethod for the first one whose ID matches; if none matches, it throws
		// with the requested ID.
		BspManager Manager = AppHost.BspManager;
		var BSP = new LoadedBSP();
		BSP.BSP = new BoardSupportPackage() { PackageID = "" };
		foreach (var Method in Manager.GetDebugMethodsFor(BSP))
		{
			if (Method.Method.ID == Reference.ID)
			{
				// The configuration callback throws NotSupportedException if ConfiguredDebugMethod
				// ever invokes it.
				return new ConfiguredDebugMethod(Method, Reference, (m) => { throw new NotSupportedException(); });
			}
		}
		throw new Exception("Unknown debug method: " + Reference.ID);
	}

	/// <summary>
	/// Event that is raised when more status messages are output during the test.
	/// </summary>
	public event Action<string> StatusMessage;

	/// <summary>
	/// Output a status message to the registered handler.
	/// </summary>
	void WriteStatusLine(string Line)
	{
		// The line is stored before the event fires, so SaveGDBLog still has it when no handler is
		// attached.
		AllStatusMessages.Add(Line);
		StatusMessage?.Invoke(Line);
	}

	/// <summary>
	/// List of all captured GDB commands/event messages.
	/// </summary>
	List<string> AllGDBMessages = new List<string>();

	/// <summary>
	/// Incremental list of all status messages being written.
	/// </summary>
	List<string> AllStatusMessages = new List<string>();

	/// <summary>
	/// Run the FLASH patcher test with the provided setup.
	/// </summary>
	/// <param name="Setup">Prepared FLASHPatcherTestSetup structure.</param>
	public void RunPatcherTest(FLASHPatcherTestSetup Setup)
	{
		// Both lists are cleared so that each run's log file holds only that run's messages.
		AllStatusMessages.Clear();
		AllGDBMessages.Clear();

		var Method = LoadDebugMethodFromXML(Setup.DebugMethod);

		// Throws when the method could not be loaded, has no controller, or its controller reports
		// no connection-testing support.
		if (Method?.Controller?.SupportsConnectionTesting != true)
			throw new Exception("Cannot test the current debug method");

		var Overrides = new Dictionary<string, string>();
		Overrides["SYS:TESTDIR"] = m_WorkDir.Replace('\\', '/');
		var Patcher = PatcherFactory.CreateFlashPatcher(Setup.Patcher, true);

		Exception LastException = null;

		DateTime StartTime = DateTime.Now;

		// Disposal order matters: the live memory evaluator and GDB session are released first,
		// then the GDB stub, then this start service.
		using (var MethodCleanup = new RemoteDebugStartService(Overrides, null, Method, null, null, null))
		{
			var StartContext = new DebugStartContext()
			{
				ResolvedDevices = DebugSessionLookup.ResolveDevices(Method, null, true),
				Method = Method,
				Configuration = Method.LoadConfigurationObject(Method.Context.Configuration),
				RemoteContext = MethodCleanup.RemoteContext,
			};
			WriteStatusLine("Starting " + Method.Method.UserFriendlyName + "...");
			// Stays "UNKNOWNDEV" if the run fails before probing, so the log and dump file names
			// still get a prefix.
			var TargetName = "UNKNOWNDEV";
			using (var GDBStub = Method.Controller.StartGDBStub(MethodCleanup, StartContext))
			{
				try
				{
					var GDBStubStarted = new ManualResetEvent(false);
					// Blocks until the stub tool signals that it has started, before GDB tries to
					// connect to it.
					GDBStub.WaitForToolToStart(GDBStubStarted);

					var Random = new Random();

					WriteStatusLine("Starting live memory engine...");

					// Created outside the inner using so the finally block below disposes it even
					// if the evaluator or GDB launch fails.
					var GDB = new GdbSession2(new GDBSettings(), VisualGDB.Backend.RegularExpressionCollection.BuildGDBSessionProfile(), GdbSession2.BreakpointMode.Default);

					try
					{
						using (var LMAEvaluator = (ILiveMemoryEvaluator2)GDBStub.CreateLiveMemoryEvaluator(MethodCleanup))
						{
							LMAEvaluator.Start();
							var TesterFLASHPath = Path.Combine(m_WorkDir, "UniversalFLASHTester");

							WriteStatusLine("Starting GDB...");
							// GDB runs with the MI interpreter on the UniversalFLASHTester image
							// in the work directory; the path is quoted and uses forward slashes.
							var LaunchGDB = CommandRunner2.CreateLocal().StartSessionProcess(GDB, Setup.GDBExecutable, "--interpreter mi \"" + TesterFLASHPath.Replace('\\', '/') + "\"", null, null, (CommandFlags)3);
							GDB.LogWritten += OnGDBCmdCompleted;
							GDB.RawLineReceived += OnGDBRecord;
							// Handlers are subscribed before the transport is attached, so GDB's
							// first output is already captured.
							GDB.AttachTransport(LaunchGDB, false);
							bool ThumbBitInPC = true, TryQuickTest = true;

							LiveMemoryRegisterAccessor LowAccessor = new LiveMemoryRegisterAccessor(LMAEvaluator);

							// ThumbBitInPC is passed by ref, so whatever value TargetRunState
							// leaves in it is what FlashPatchCommand receives later.
							var PCRegisterLogic = new TargetRunState(GDB, LowAccessor, ref ThumbBitInPC);

							//GDB specific:
							WriteStatusLine("Connecting to target...");

							// Anything other than an MI "^connected" result class, including a
							// null response, aborts the run.
							if (GDB.ExecuteMi(string.Format("-target-select remote :{0}", GDBStub.LocalGDBEndpoint), default(CommandOptions2))?.ResultClass != "^connected")
								throw new Exception("Failed to connect to target");

							WriteStatusLine("Probing target..");
							var Target = Patcher.Target.Probe(LowAccessor);
							TargetName = Target.Name;
							// Sums page sizes over every patcher and bank; the status line divides
							// by 1024 with integer truncation, e.g. 1,572,864 bytes shows as
							// 1536KB.
							long TotalFLASH = Target.Patchers.SelectMany(m => m.Banks).SelectMany(b => b.Pages).Sum(p => p.Size);
							WriteStatusLine(string.Format("Detected {0} with {1} hardware breakpoints and {2}KB of FLASH", Target.Name, Target.HardwareBreakpointCount, TotalFLASH / 1024));

							foreach (var PatchedFLASH in Target.Patchers)
							{
								List<AlignedIORequest> Requests = new List<AlignedIORequest>();

								// MaxValue and 0 make the Min/Max below take the first page's
								// bounds; with no pages they stay unchanged.
								ulong Start = ulong.MaxValue;
								ulong Limit = 0;
								int CurrSector = 0;

								List<FlashPatchCommand.FlashCommandRequest> Commands = new List<FlashPatchCommand.FlashCommandRequest>();

								FLASHPage[] Pages = PatchedFLASH.Banks.SelectMany(b => b.Pages).ToArray();

								foreach (var Page in Pages)
								{
									// Each page gets one erase command followed by zero-filled
									// 32-byte writes, one every 1024 bytes.
									Commands.Add(new FlashPatchCommand.FlashCommandRequest.ErasePageRequest(Page.Bank.ID, Page.ID, 1));

									// E.g. a 2048-byte page yields offsets 0 and 1024: two sample
									// reads and two zero writes.
									for (uint i = 0; i < Page.Size; i += 1024)
									{
										ulong Address = Page.Start + i;
										Requests.Add(new AlignedIORequest() { Address = Address, Buffer = new byte[32], WordSize = 4, WordCount = 1, Direction = LiveMemoryIODirection.Read });

										Commands.Add(new FlashPatchCommand.FlashCommandRequest.WritePageRequest(Page.Bank.ID, Address, new byte[32]));
									}
									Start = Math.Min(Start, Page.Start);
									Limit = Math.Max(Limit, Page.Limit);
								}

								string PathInTestDir = Path.Combine(Patcher.BaseDirectory, PatchedFLASH.PatcherModule.Path);

								if (TryQuickTest)
								{
									//Quick test run on the device:

									WriteStatusLine("Preparing to run the test directly on the device...");

									ulong TestAddress;
									// The quick test needs both symbols from the loaded tester
									// image; a missing one aborts the run.
									if (!GDB.TryEvaluateAddress("&g_FLASHPatcherTesterVectors", out TestAddress, -1, -1))
										throw new Exception("Unknown address of g_FLASHPatcherTesterVectors");

									ulong ObservableAddress;
									if (!GDB.TryEvaluateAddress("&g_ObservableState", out ObservableAddress, -1, -1))
										throw new Exception("Unknown address of g_ObservableState");

									uint ClearingStart = 0x20000000;
									// The zero-filled dump spans from ClearingStart up to the
									// tester vectors, and the restore command below writes it back
									// over that range.
									int ClearingSize = (int)(TestAddress - ClearingStart);
									string NVMDumpPath = Path.Combine(LogDir, TargetName.Replace('/', '_') + string.Format("-{0:x8}.mem", ClearingStart));
									File.WriteAllBytes(NVMDumpPath, new byte[ClearingSize]);

									// Loads the tester image first; the restore and symbol
									// commands that follow then place the patcher module and its
									// symbols.
									GDB.ExecuteOrThrow("load");

									var GDBCommands = new List<string>()
									{
										string.Format("restore {0} binary 0x{1:x8}", NVMDumpPath.Replace('\\','/'), ClearingStart),
										"restore " + PathInTestDir.Replace('\\', '/'),
										"add-symbol-file " + PathInTestDir.Replace('\\', '/')
									};
									foreach (var Func in new string[] { "Init", "EraseSectors", "ProgramWords", "Complete" })
									{
										// Stores each FLASHPatcher_ function's address with bit 0
										// set into the matching config table field.
										GDBCommands.Add("set _EndOfStackStartOfConfigTable.FLASHPatcher_" + Func + " = (unsigned)&FLASHPatcher_" + Func + " | 1");
									}

									GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.ErasedValue = 0x{0:x8}", PatchedFLASH.ValueAfterErasing));
									GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.SectorCount = {0}", Pages.Length));
									GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.GlobalStart = 0x{0:x8}", Start));
									GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.GlobalEnd = 0x{0:x8}", Limit));

									for (int i = 0; i < Pages.Length; i++)
									{
										var P = Pages[i];
										// IDs above 1,048,576 are written in hex, e.g. 0x08004000;
										// smaller ones such as 5 are written in decimal.
										if (P.ID > 1024 * 1024)
										{
											GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.Sectors[{0}].ID = 0x{1:x8}", i, P.ID));
										}
										else
										{
											GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.Sectors[{0}].ID = {1}", i, P.ID));
										}
										GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.Sectors[{0}].Start = 0x{1:x8}", i, P.Start));
										GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.Sectors[{0}].Size = {1}", i, P.Size));
										GDBCommands.Add(string.Format("set _EndOfStackStartOfConfigTable.Sectors[{0}].Bank = {1}", i, P.Bank.ID));
									}

									// The stack pointer is pointed at the config table before
									// RunFLASHTest is called.
									GDBCommands.Add("set $sp = &_EndOfStackStartOfConfigTable");

									// The command list is saved as a .gdb script before any
									// command runs, so the script exists even if one of them
									// fails.
									using (var Log = new StreamWriter(Path.Combine(LogDir, TargetName.Replace('/', '_') + "-ondevice.gdb")))
									{
										foreach (var Cmd in GDBCommands)
											Log.WriteLine(Cmd);
									}

									foreach (var Cmd in GDBCommands)
										GDB.ExecuteOrThrow(Cmd);

									WriteStatusLine("Running the quick on-device test...");
									string GDBTestStatus = null;

									// The call blocks until RunFLASHTest returns, so it runs on
									// its own thread while this thread polls the target.
									var RunGDBThread = new Thread(() => GDBTestStatus = GDB.EvaluateExpression("RunFLASHTest()", -1, -1, true));
									RunGDBThread.Start();

									// Every 200 ms, reads 16 bytes at g_ObservableState as four
									// 32-bit values: phase, an unused field, current address and
									// sector index.
									while (!RunGDBThread.Join(200))
									{
										//Check the current status of the target
										byte[] TestStatus = LMAEvaluator.ReadMemory(ObservableAddress, 16);

										UInt32 Phase = BitConverter.ToUInt32(TestStatus, 0);
										UInt32 BSP = BitConverter.ToUInt32(TestStatus, 4);
										UInt32 Address = BitConverter.ToUInt32(TestStatus, 8);
										UInt32 Index = BitConverter.ToUInt32(TestStatus, 12);
										// The trailing spaces and carriage return overwrite the
										// same console line on each poll; the next Write blanks it
										// when the test ends.
										Console.Write(string.Format("[phase={0}, address=0x{1:x8}, sector={2}/{3}]        \r", Phase, Address, Index, Pages.Length));
									}
									Console.Write("                                                                                \r");
									// Only the string "0" counts as a pass; once TryQuickTest is
									// false, every remaining patcher runs the full test.
									if (GDBTestStatus != "0")
									{
										WriteStatusLine("Quick on-device test failed with status " + GDBTestStatus + ". Running full test...");
										TryQuickTest = false;
									}
								}

								if (!TryQuickTest)
								{
									// Switches the symbol file to the patcher module so
									// FlashPatchCommand can use its functions.
									GDB.ExecuteUserInput("symbol-file " + PathInTestDir.Replace('\\', '/'));

									var FLASHPatcherInstance = new FlashPatchCommand(GDB, Patcher.BaseDirectory, new FLASHPatcherSettings(), PatchedFLASH, ThumbBitInPC, PCRegisterLogic, null);

									ulong RangeLength = Limit - Start;
									// Expected image of the whole Start..Limit range, indexed by
									// address minus Start; it starts all zero.
									byte[] ExpectedPageData = new byte[RangeLength];

									WriteStatusLine(string.Format("Zeroing {0} pages of FLASH...", Pages.Length));

									// Runs every erase and zero-write command at once; the sampled
									// reads below check the result.
									FLASHPatcherInstance.RunExtraRequests(Commands);

									AlignedIORequest[] RequestsArray = Requests.ToArray();

									//Check that memory was cleared
									if (!LMAEvaluator.RunMultipleIORequests(RequestsArray))
										throw new Exception("Failed to read memory");

									foreach (var Request in RequestsArray)
									{
										// A sample fails if fewer words were read than requested
										// or any byte of its 32-byte buffer is non-zero.
										bool Error = Request.WordsDone != Request.WordCount;
										if (!Error)
										{
											foreach (var b in Request.Buffer)
												if (b != 0)
												{
													Error = true;
													break;
												}
										}
										if (Error)
											throw new Exception(string.Format("Failed to verify memory at 0x{0:x8}", Request.Address));
									}

									// Visits pages in the same bank and page order as the Pages
									// array, so CurrSector counts up to Pages.Length.
									foreach (var Bank in PatchedFLASH.Banks)
									{
										foreach (var Page in Bank.Pages)
										{

											WriteStatusLine(string.Format("Verifying page #{0}/{1}...", ++CurrSector, Pages.Length));

											FLASHPatcherInstance.RunExtraRequests(new FlashPatchCommand.FlashCommandRequest.ErasePageRequest[] { new FlashPatchCommand.FlashCommandRequest.ErasePageRequest(Bank.ID, Page.ID, 1) });

											//Expect the erased value in this page
											byte[] PageContents = new byte[Page.Size];
											// Keeps the low byte of the erased value, e.g.
											// 0xFFFFFFFF becomes 0xFF.
											byte ErasedValue = (byte)PatchedFLASH.ValueAfterErasing;
											for (int i = 0; i < PageContents.Length; i++)
												PageContents[i] = ErasedValue;
											// E.g. with Start 0x08000000, a page at 0x08004000
											// goes to offset 0x4000 of the expected image.
											PageContents.CopyTo(ExpectedPageData, (int)(Page.Start - Start));

											//Read this page + a few words from the neighboring pages to make sure they are intact
											List<AlignedIORequest> ReadRequests = new List<AlignedIORequest>();

											ReadRequests.Add(new AlignedIORequest() { Address = Page.Start, Buffer = new byte[Page.Size], Direction = LiveMemoryIODirection.Read, WordSize = 4, WordCount = Page.Size / 4 });

											// Requests now points at this page's list, so the
											// ToArray below includes the neighbor words added
											// next.
											Requests = ReadRequests;

											// Single neighbor words are added only when they fall
											// inside the range; earlier pages are checked against
											// their recorded random data, later ones against zero.
											if (Page.Start > Start + 1024)
												ReadRequests.Add(new AlignedIORequest() { Address = Page.Start - 1024, Buffer = new byte[4], Direction = LiveMemoryIODirection.Read, WordSize = 4, WordCount = 1 });

											if (Page.Limit < Limit - 1024)
												ReadRequests.Add(new AlignedIORequest() { Address = Page.Limit, Buffer = new byte[4], Direction = LiveMemoryIODirection.Read, WordSize = 4, WordCount = 1 });

											if (Page.Limit < Limit - 2048)
												ReadRequests.Add(new AlignedIORequest() { Address = Page.Limit + 1024, Buffer = new byte[4], Direction = LiveMemoryIODirection.Read, WordSize = 4, WordCount = 1 });


											RequestsArray = Requests.ToArray();
											VerifyMemory(LMAEvaluator, RequestsArray, ExpectedPageData, Start, Page, MemoryExpectation.Erased);

											// The same buffer is refilled with random bytes and
											// recorded in the expected image before the write.
											Random.NextBytes(PageContents);
											PageContents.CopyTo(ExpectedPageData, (int)(Page.Start - Start));

											FLASHPatcherInstance.RunExtraRequests(new FlashPatchCommand.FlashCommandRequest.WritePageRequest[] { new FlashPatchCommand.FlashCommandRequest.WritePageRequest(Page.Bank.ID, Page.Start, PageContents) });

											// Rereads the same addresses, now expecting the random
											// data in this page and unchanged neighbors.
											VerifyMemory(LMAEvaluator, RequestsArray, ExpectedPageData, Start, Page, MemoryExpectation.Programmed);

										}
									}
								}
							}
						}
					}
					finally
					{
						(GDB as IDisposable)?.Dispose();
					}

					// Elapsed time is measured from before the debug method was started.
					WriteStatusLine(string.Format("All tests passed in {0:f0} seconds", (DateTime.Now - StartTime).TotalSeconds));
				}
				catch (Exception E)
				{
					// Saved for the log file; the bare throw rethrows with the original stack
					// trace.
					LastException = E;
					throw;
				}
				finally
				{
					// Runs on success and failure alike: writes the log, then stops and disposes
					// the stub tool if it is a CommandArgs2.
					SaveGDBLog(TargetName, LastException, (GDBStub.Tool as CommandArgs2)?.AllText);
					(GDBStub.Tool as CommandArgs2)?.TerminateProgram();
					(GDBStub.Tool as CommandArgs2)?.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Called when a GDB console command completes.
	/// </summary>
	private void OnGDBCmdCompleted(ResponseSession Session, GdbEventTarget Target, GdbStreamKind Kind, string Command, object Context, DateTime time)
	{
		// From LogWritten, only async-exec and console streams are kept; OnGDBRecord adds every
		// raw line to the same list in arrival order.
		if (Kind == GdbStreamKind.AsyncExec || Kind == GdbStreamKind.Console)
			AllGDBMessages.Add(Command);
	}

	/// <summary>
	/// Save the current log of events to a file.
	/// </summary>
	/// <param name="TargetName">Target name that was probed.</param>
	/// <param name="LastException">Last exception or null.</param>
	/// <param name="GDBStubLog">GDB stub log or null.</param>
	private void SaveGDBLog(string TargetName, Exception LastException, string GDBStubLog)
	{
		// Writes LogRoot/<target>.log, replacing '/' in the name, and overwrites any earlier log
		// for that target.
		using (var Writer = new StreamWriter(Path.Combine(LogRoot, TargetName.Replace('/', '_') + ".log")))
		{
			// The exception comes first, then status lines, the stub log and the GDB messages.
			if (LastException != null)
			{
				Writer.WriteLine("*** EXCEPTION ***");
				Writer.WriteLine(LastException.ToString());
				Writer.WriteLine("");
			}

			foreach (var l in AllStatusMessages)
				Writer.WriteLine(l);

			Writer.WriteLine("");
			Writer.WriteLine("---------------------- GDB stub log ----------------------");
			Writer.WriteLine(GDBStubLog);

			Writer.WriteLine("");
			Writer.WriteLine("---------------------- GDB log ----------------------");
			foreach (var l in AllGDBMessages)
				Writer.WriteLine(l);
		}

	}

	/// <summary>
	/// Called when an asynchronous GDB record is received.
	/// </summary>
	private void OnGDBRecord(ResponseSession Session, GdbEventTarget Target, GdbStreamKind Kind, string Command, object _, DateTime time)
	{
		AllGDBMessages.Add(Command);
	}

	/// <summary>
	/// Read the memory described by the requests and compare it against the expected contents.
	/// </summary>
	private static void VerifyMemory(ILiveMemoryEvaluator2 Evaluator, AlignedIORequest[] Requests, byte[] ExpectedData, ulong Start, FLASHPage Page, MemoryExpectation Expectation)
	{
		// Any request that reads fewer words than asked throws at once.
		if (!Evaluator.RunMultipleIORequests(Requests))
			throw new Exception("Failed to read memory");

		ulong MismatchAddress = ulong.MaxValue;
		foreach (var Request in Requests)
		{
			if (Request.WordsDone != Request.WordCount)
				throw new Exception(string.Format("Failed to read memory at 0x{0:x8}", Request.Address));

			for (int i = 0; i < Request.Buffer.Length; i++)
			{
				// Each byte is compared with ExpectedData at its address minus Start, so every
				// request must lie inside the range.
				if (Request.Buffer[i] != ExpectedData[(int)(Request.Address + (uint)i - Start)])
				{
					MismatchAddress = Request.Address + (uint)i;
					break;
				}
			}
		}

		// The address reported is the first mismatch of the last request that had one.
		if (MismatchAddress != ulong.MaxValue)
			throw new Exception(string.Format("Mismatching memory contents at 0x{0:x8}", MismatchAddress));
	}

	/// <summary>
	/// Provides register and memory access through the live memory evaluator.
	/// </summary>
	internal class LiveMemoryRegisterAccessor : ILowLevelRegisterAccessor, ILegacyMemoryAccessor
	{
		/// <summary>
		/// Wraps the evaluator so the probe and TargetRunState read and write target memory through
		/// it.
		/// </summary>
		private ILiveMemoryEvaluator Evaluator;

		public LiveMemoryRegisterAccessor(ILiveMemoryEvaluator Evaluator)
		{
			this.Evaluator = Evaluator;
		}

		public uint ReadHardwareRegister(ulong Address)
		{
			// Reads four bytes and converts them with BitConverter, which uses the host byte
			// order.
			return BitConverter.ToUInt32(Evaluator.ReadMemory(Address, 4), 0);
		}

		public byte[] ReadMemory3(ulong Address, int Size, bool Forced = false)
		{
			return Evaluator.ReadMemory(Address, Size);
		}

		public void WriteMemory(ulong Address, byte[] Data)
		{
			// Writes the whole buffer; WriteMemoryCount writes only the first Count bytes.
			Evaluator.WriteMemory(Address, Data, 0, Data.Length);
		}

		public void WriteMemoryCount(ulong Address, byte[] Data, int Count)
		{
			Evaluator.WriteMemory(Address, Data, 0, Count);
		}
	}

	/// <summary>
	/// Define modes in which the test methods verifies the memory contents.
	/// </summary>
	private enum MemoryExpectation
	{
		/// <summary>
		/// Verify the memory is erased.
		/// </summary>
		Erased = 0,

		/// <summary>
		/// Verify the memory matches the programmed pattern.
		/// </summary>
		Programmed = 1,
	};
}

/// <summary>
/// Helper functions
/// </summary>
internal static class GdbCommandExtensions
{
	/// <summary>
	/// Execute a GDB command and throw an exception on errors.
	/// </summary>
	public static void ExecuteOrThrow(this GdbSession2 GDB, string Command)
	{
		// A null MI response counts as failure; the exception message includes the command text.
		if (GDB.ExecuteMi(Command, default(CommandOptions2))?.Succeeded != true)
			throw new Exception("Command failed: " + Command);
	}
}
