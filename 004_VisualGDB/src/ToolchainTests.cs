using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The test of NDK toolchains against one Android device (AndroidLauncher's linker workaround
/// detection): for each toolchain a small program that loads a shared library with dlopen() is
/// built with ndk-build, run on the device under gdbserver and debugged with the toolchain's gdb
/// until a breakpoint in the library is hit, first without the linker breakpoint workaround, then
/// with it at the even and at the odd address of the linker's library-notification function. The
/// first mode that works is recorded in the device's cache (DeviceCache).
/// </summary>
internal static class ToolchainTests
{
	const string TestDirectoryOnDevice = "/data/local/tmp/vgdb-toolchain-test";
	const string TestFunction = "vgdb_toolchain_test_function";
	const int GdbServerPort = 5045;

	/// <summary>
	/// The device and platform that the toolchains are tested for.
	/// </summary>
	public struct ToolchainOptions
	{
		public AdbClient.Device Device;
		public string Abi;
		/// <summary>
		/// The device's platform ("android-NN").
		/// </summary>
		public string Platform;
		/// <summary>
		/// The NDK platform that the test program is built for (APP_PLATFORM).
		/// </summary>
		public string NdkPlatform;
	}

	public enum TestResult
	{
		Pending,
		Building,
		/// <summary>
		/// The test program was built; it is being debugged on the device.
		/// </summary>
		Debugging,
		Succeeded,
		Failed,
		Canceled,
	}

	/// <summary>
	/// A test of one or more toolchains, run on its own thread (Start) until all are done or it is
	/// aborted.
	/// </summary>
	public class ToolchainCheck
	{
		public readonly ToolchainRecordHolder[] Toolchains;
		readonly bool _SkipTested;
		readonly ToolchainOptions _Options;
		readonly DeviceCache _Cache;
		readonly ManualResetEvent _Done = new ManualResetEvent(false);
		volatile bool _Aborted;
		volatile CapturedProcess _CurrentProcess;

		/// <summary>
		/// With skipTested, toolchains that the device's cache already has a valid record of are
		/// not tested again.
		/// </summary>
		public ToolchainCheck(string[] toolchainNames, bool skipTested, ToolchainOptions options, DeviceCache cache)
		{
			Toolchains = toolchainNames.Select(n => new ToolchainRecordHolder(n)).ToArray();
			_SkipTested = skipTested;
			_Options = options;
			_Cache = cache;
		}

		public void Start()
		{
			new Thread(Run) { IsBackground = true, Name = "Android toolchain test" }.Start();
		}

		/// <summary>
		/// Stops the running step; the toolchains not finished yet end as Canceled.
		/// </summary>
		public void Abort()
		{
			_Aborted = true;
			_CurrentProcess?.Abort(false);
		}

		/// <summary>
		/// True once all toolchains were tested (or the test was aborted).
		/// </summary>
		public bool WaitForCompletion(int timeout) => _Done.WaitOne(timeout);

		void Run()
		{
			try
			{
				foreach (var holder in Toolchains)
				{
					if (_Aborted)
						holder.Finish(TestResult.Canceled, default(DeviceCache.DeviceData.ToolchainRecord));
					else if (_SkipTested && _Cache.GetToolchainRecord(holder.ToolchainName).Valid)
						holder.Finish(TestResult.Succeeded, _Cache.GetToolchainRecord(holder.ToolchainName));
					else
						TestToolchain(holder);
				}
			}
			finally
			{
				_Done.Set();
			}
		}

		void TestToolchain(ToolchainRecordHolder holder)
		{
			string projectDir = Path.Combine(Path.GetTempPath(), "vgdb-toolchain-test-" + Guid.NewGuid().ToString("N"));
			try
			{
				holder.SetState(TestResult.Building, "Building a test project");
				WriteTestProject(projectDir, holder.ToolchainName);
				string ndk = AppHost.ActionRunner.Settings.Android.Tools.NDKPath;
				string ndkBuild = Path.Combine(ndk, Platform2.IsPrimaryPlatform ? "ndk-build.cmd" : "ndk-build");
				if (RunTool(ndkBuild, "NDK_PROJECT_PATH=.", projectDir, holder.AppendBuildLog) != 0)
				{
					holder.Finish(_Aborted ? TestResult.Canceled : TestResult.Failed, default(DeviceCache.DeviceData.ToolchainRecord));
					return;
				}

				holder.SetState(TestResult.Debugging, "Debugging a test project");
				string libDir = Path.Combine(projectDir, "libs", _Options.Abi);
				string gdb = FindGdb(ndk, holder.ToolchainName);
				string gdbServer = AndroidLauncher.LocateGdbServer(_Options.Abi, false);
				if (gdb == null || gdbServer == null)
				{
					holder.AppendDebugLog(gdb == null ? "Cannot find gdb of " + holder.ToolchainName : "Cannot find gdbserver for " + _Options.Abi);
					holder.Finish(TestResult.Failed, default(DeviceCache.DeviceData.ToolchainRecord));
					return;
				}

				var adb = new AdbClient(SdkTools.AdbPath, null) { SelectedDevice = _Options.Device };
				foreach (var file in new[] { gdbServer, Path.Combine(libDir, "vgdbtest"), Path.Combine(libDir, "libvgdbtestlib.so") })
				{
					string remote = TestDirectoryOnDevice + "/" + Path.GetFileName(file);
					adb.PushFile(file, remote, _Options.Device);
					adb.ChangeMode(remote, "777");
				}

				PatchLocator.PatchRecord linker = null;
				try
				{
					linker = PatchLocator.LocatePatch(Path.Combine(_Cache.CacheDirectory, "linker"));
				}
				catch (Exception ex)
				{
					holder.AppendDebugLog("The linker workaround cannot be tested: " + ex.Message);
				}

				var modes = new List<AndroidDebugSubsystemSettings.LinkerWorkaroundMode> { AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled };
				if (linker != null)
					modes.AddRange(new[] { AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithEvenAddress, AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithOddAddress });

				foreach (var mode in modes)
				{
					if (_Aborted)
						break;
					holder.AppendDebugLog("Trying linker workaround mode: " + mode);
					if (DebugTestProgram(adb, gdb, libDir, mode, linker, holder))
					{
						var record = new DeviceCache.DeviceData.ToolchainRecord
						{
							Valid = true,
							ToolchainName = holder.ToolchainName,
							SuggestedWorkaroundMode = mode,
							BuildLog = holder.BuildLog,
							DebugLog = holder.DebugLog,
						};
						_Cache.SaveToolchainRecord(record);
						holder.Finish(TestResult.Succeeded, record);
						return;
					}
				}
				holder.Finish(_Aborted ? TestResult.Canceled : TestResult.Failed, default(DeviceCache.DeviceData.ToolchainRecord));
			}
			catch (Exception ex)
			{
				holder.AppendDebugLog(ex.Message);
				holder.Finish(_Aborted ? TestResult.Canceled : TestResult.Failed, default(DeviceCache.DeviceData.ToolchainRecord));
			}
			finally
			{
				try
				{
					Directory.Delete(projectDir, true);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Runs the test program under gdbserver and gdb in batch mode; true when gdb stopped at the
		/// breakpoint in the library that the program loads after gdb has attached.
		/// </summary>
		bool DebugTestProgram(AdbClient adb, string gdb, string libDir, AndroidDebugSubsystemSettings.LinkerWorkaroundMode mode, PatchLocator.PatchRecord linker, ToolchainRecordHolder holder)
		{
			var server = new CapturedProcess(SdkTools.AdbPath, string.Format("-s {0} shell cd {1} && LD_LIBRARY_PATH={1} {1}/gdbserver :{2} {1}/vgdbtest", _Options.Device.Serial, TestDirectoryOnDevice, GdbServerPort), null, null, (s, l) => holder.AppendDebugLog(l), false);
			var serverThread = new Thread(() => server.RunToCompletion(false, false)) { IsBackground = true };
			serverThread.Start();
			try
			{
				Thread.Sleep(1000);
				adb.ForwardTcpPort(GdbServerPort, GdbServerPort);

				var script = new StringBuilder();
				script.AppendLine("set pagination off");
				script.AppendLine("set breakpoint pending on");
				script.AppendLine("set solib-search-path " + libDir.Replace('\\', '/') + ";" + _Cache.CacheDirectory.Replace('\\', '/'));
				script.AppendLine("target remote :" + GdbServerPort);
				if (mode != AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled)
				{
					ulong address = mode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithOddAddress ? linker.Address | 1UL : linker.Address & ~1UL;
					script.AppendLine(string.Format("break *0x{0:x}", address));
					script.AppendLine("commands\nsilent\nsharedlibrary\ncontinue\nend");
				}
				script.AppendLine("break " + TestFunction);
				script.AppendLine("continue");
				script.AppendLine("kill");
				string scriptFile = Path.Combine(libDir, "test.gdb");
				File.WriteAllText(scriptFile, script.ToString());

				bool hit = false;
				RunTool(gdb, "-batch -x \"" + scriptFile + "\"", libDir, line =>
				{
					holder.AppendDebugLog(line);
					if (line.Contains(TestFunction) && line.StartsWith("Breakpoint"))
						hit = true;
				});
				return hit;
			}
			finally
			{
				server.Abort(true);
			}
		}

		int RunTool(string executable, string arguments, string directory, Action<string> log)
		{
			var process = new CapturedProcess(executable, arguments, directory, null, (s, l) => log(l), false);
			_CurrentProcess = process;
			try
			{
				if (process.RunToCompletion(false, false) == null)
				{
					log("Cannot start " + executable);
					return -1;
				}
				return process.ExitCode;
			}
			finally
			{
				_CurrentProcess = null;
			}
		}

		void WriteTestProject(string projectDir, string toolchainName)
		{
			string jni = Path.Combine(projectDir, "jni");
			Directory.CreateDirectory(jni);
			File.WriteAllText(Path.Combine(jni, "Android.mk"),
				"LOCAL_PATH := $(call my-dir)\n\n" +
				"include $(CLEAR_VARS)\nLOCAL_MODULE := vgdbtestlib\nLOCAL_SRC_FILES := testlib.c\nLOCAL_CFLAGS := -g -O0\ninclude $(BUILD_SHARED_LIBRARY)\n\n" +
				"include $(CLEAR_VARS)\nLOCAL_MODULE := vgdbtest\nLOCAL_SRC_FILES := test.c\nLOCAL_CFLAGS := -g -O0\nLOCAL_LDLIBS := -ldl\ninclude $(BUILD_EXECUTABLE)\n");
			File.WriteAllText(Path.Combine(jni, "Application.mk"),
				"APP_ABI := " + _Options.Abi + "\nAPP_PLATFORM := " + _Options.NdkPlatform + "\nNDK_TOOLCHAIN := " + toolchainName + "\n");
			File.WriteAllText(Path.Combine(jni, "testlib.c"),
				"int " + TestFunction + "(int arg)\n{\n\treturn arg + 1;\n}\n");
			File.WriteAllText(Path.Combine(jni, "test.c"),
				"#include <dlfcn.h>\n#include <unistd.h>\n\nint main()\n{\n\tvoid *lib;\n\tint (*func)(int);\n\tsleep(2);\n" +
				"\tlib = dlopen(\"" + TestDirectoryOnDevice + "/libvgdbtestlib.so\", RTLD_NOW);\n\tif (!lib)\n\t\treturn 1;\n" +
				"\tfunc = (int (*)(int))dlsym(lib, \"" + TestFunction + "\");\n\treturn func ? func(0) : 2;\n}\n");
		}

		/// <summary>
		/// The toolchain's own gdb (toolchains/NAME/prebuilt/HOST/bin/PREFIX-gdb), else the NDK's
		/// (prebuilt/HOST/bin/gdb); null when neither is there.
		/// </summary>
		static string FindGdb(string ndk, string toolchainName)
		{
			foreach (string root in new[] { Path.Combine(ndk, "toolchains", toolchainName, "prebuilt"), Path.Combine(ndk, "prebuilt") })
			{
				if (!Directory.Exists(root))
					continue;
				foreach (string host in Directory.GetDirectories(root))
				{
					string bin = Path.Combine(host, "bin");
					if (!Directory.Exists(bin))
						continue;
					string gdb = Directory.GetFiles(bin).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).EndsWith("gdb"));
					if (gdb != null)
						return gdb;
				}
			}
			return null;
		}

		/// <summary>
		/// The state, record and logs of the test of one toolchain, read by the test's progress
		/// window while the test runs.
		/// </summary>
		public class ToolchainRecordHolder
		{
			public readonly string ToolchainName;
			readonly object _Lock = new object();
			readonly StringBuilder _BuildLog = new StringBuilder(), _DebugLog = new StringBuilder();
			TestResult _State;
			string _Activity;
			DeviceCache.DeviceData.ToolchainRecord _Record;

			public ToolchainRecordHolder(string toolchainName)
			{
				ToolchainName = toolchainName;
			}

			public string BuildLog
			{
				get { lock (_Lock) return _BuildLog.ToString(); }
			}

			public string DebugLog
			{
				get { lock (_Lock) return _DebugLog.ToString(); }
			}

			public void AppendBuildLog(string line)
			{
				lock (_Lock) _BuildLog.AppendLine(line);
			}

			public void AppendDebugLog(string line)
			{
				lock (_Lock) _DebugLog.AppendLine(line);
			}

			public void SetState(TestResult state, string activity)
			{
				lock (_Lock)
				{
					_State = state;
					_Activity = activity;
				}
			}

			public void Finish(TestResult state, DeviceCache.DeviceData.ToolchainRecord record)
			{
				lock (_Lock)
				{
					_State = state;
					_Activity = null;
					_Record = record;
				}
			}

			/// <summary>
			/// While the test runs (whileRunning), a record with the logs written so far (not valid);
			/// afterwards the record of the test, valid only when it succeeded.
			/// </summary>
			public DeviceCache.DeviceData.ToolchainRecord GetRecord(bool whileRunning, out TestResult state, out string activity)
			{
				lock (_Lock)
				{
					state = _State;
					activity = _Activity;
					if (whileRunning)
						return new DeviceCache.DeviceData.ToolchainRecord { ToolchainName = ToolchainName, BuildLog = _BuildLog.ToString(), DebugLog = _DebugLog.ToString() };
					return _Record;
				}
			}
		}
	}
}
