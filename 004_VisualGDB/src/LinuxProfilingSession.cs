/*
 * Runs a program under valgrind's callgrind tool on a Linux or LXSS target and turns the collected
 * data into a profiling report. The constructor chooses where callgrind writes. On LXSS this is a
 * local snapshot file reached through its Linux path; elsewhere it is a FIFO created with mkfifo
 * in the target directory. It then builds the valgrind options around that path.
 * PumpLogToConverter reads the log, and ForwardLogData starts the valgrind2sprof converter on the
 * first chunk of data and streams each chunk into the converter's standard input. WaitForLogFile
 * starts UnblockLogFifo when no data arrives within two seconds. CreateSnapshot dumps the live
 * valgrind state through gdb and converts it separately.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDBExpressions;
using LanlaLix;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDBCore;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using System.Net.Sockets;
using VisualGDBExtensibility.LiveWatch;
using VisualGDBExpressions.DataTypes;
using GalleRio.Profiling;
using VisualGDBExtensibility.Interop;
using GalleRio.Plugin;
using VisualGDB.WPF.Profiler;

internal partial class LinuxProfilingSession : ProfilingSessionBase
{
	/// <summary>
	/// Chosen once, in the static constructor, from the OS bitness: the 64-bit or the 32-bit
	/// converter executable.
	/// </summary>
	static readonly string ConverterPath;

	readonly LanlaLixSettings m_Settings;
	readonly ManualResetEvent m_LogDataReceived;
	readonly bool m_IsLxss;
	readonly ProfilingSnapshot m_LocalLogFile;
	readonly string m_LogFilePath;
	readonly string m_ReportFile;
	string m_ValgrindOptions;
	bool m_InstrumentationEnabled;
	/// <summary>
	/// Becomes true with the first forwarded chunk; PumpLogToConverter checks it to decide whether
	/// a stop request can end reading early.
	/// </summary>
	bool m_OutputDetected;

	static LinuxProfilingSession()
	{
		ConverterPath = AppServices.GetToolPath(PlatformInfo.Is64BitOS() ? "valgrind2sprof64.exe" : "valgrind2sprof32.exe");
	}

	protected override string ValgrindOptions => m_ValgrindOptions;

	protected override int Port => m_Settings.Linux.GDBPort;

	public static void Launch(VisualGDBProjectSettings2 settings, GDBSessionLaunchOptions options)
	{
		if (options.ProfilingSettings?.Linux == null)
			throw new ArgumentNullException("Linux profiling settings not specified");

		using (DebugSession session = new DebugSession(settings, AppServices.Host.SessionEnvironment, options, null, true))
		{
			using (LinuxProfilingSession profilingSession = new LinuxProfilingSession(session, options.ProfilingSettings))
			{
				profilingSession.ShowProgressWindow();
			}
		}
	}

	protected override void ReleaseResources()
	{
		base.ReleaseResources();
		m_LocalLogFile?.Dispose();
	}

	public LinuxProfilingSession(DebugSession session, LanlaLixSettings settings)
		: base(session)
	{
		// Instrumentation starts on; ApplyStartupOptions may switch it off depending on the
		// profiling mode.
		m_InstrumentationEnabled = true;
		m_LogDataReceived = new ManualResetEvent(false);

		LxssSettings lxss = Target.Host as LxssSettings;
		if (lxss != null)
		{
			m_IsLxss = true;
			m_LocalLogFile = AppServices.NewSnapshot();
			m_LogFilePath = lxss.PathMapper.ToLinuxPath(m_LocalLogFile.FilePath);
		}
		else
		{
			// On non-LXSS targets callgrind writes into a named pipe, so the log is streamed as it
			// is produced; if mkfifo fails, construction throws.
			m_LogFilePath = TargetDirectory + "/callgrind.out";
			if (!Target.RunCommand("mkfifo", "\"" + m_LogFilePath + "\"", null, null, null, -1, CommandFlags.None))
				throw new Exception("Failed to a FIFO for callgrind log in " + TargetDirectory);
		}

		// Example: with TargetDirectory "/tmp/x" and SeparateCallers 2 this yields
		// --tool=callgrind --callgrind-out-file="/tmp/x/callgrind.out" --separate-callers=2,
		// followed by any extra flags.
		m_ValgrindOptions = "--tool=callgrind --callgrind-out-file=\"" + m_LogFilePath + "\"";
		if (settings.Linux.SeparateCallers > 0)
			m_ValgrindOptions += string.Format(" --separate-callers={0}", settings.Linux.SeparateCallers);
		if (!DataExtensions.IsNullOrEmpty(settings.Linux.ExtraValgrindFlags))
			m_ValgrindOptions += " " + settings.Linux.ExtraValgrindFlags;

		// The report goes into the session file directory, named after the session name converted
		// to a strict safe file name, with the .sprofreport extension.
		m_ReportFile = Path.Combine(settings.SessionFileDirectory, StringHelpers.ToSafeFileName(settings.SessionName, StringHelpers.FileNameMode.Strict) + ".sprofreport");
		m_Settings = settings;
	}

	public event InstrumentationChangedHandler InstrumentationChanged;

	public bool InstrumentationEnabled
	{
		get { return m_InstrumentationEnabled; }
		set
		{
			// The field always changes. The target is interrupted only while the monitor command
			// is sent, and InstrumentationChanged fires only when a gdb session exists.
			m_InstrumentationEnabled = value;
			using (((GdbSessionScope)GDBSession)?.InterruptTarget(false))
			{
				GDBSession?.ExecuteCommand("mon instrumentation " + (value ? "on" : "off"), new object[0]);
				if (GDBSession != null)
					InstrumentationChanged?.Invoke(this, value);
			}
		}
	}

	public override void ApplyStartupOptions(ProfilingStartOptions options, ProfilingStartContext context)
	{
		base.ApplyStartupOptions(options, context);
		// In DebugAndPrepareProfiling mode the program starts without instrumentation until it is
		// switched on through InstrumentationEnabled.
		if (m_Settings.Linux.Mode == LinuxProfilingMode.DebugAndPrepareProfiling)
			InstrumentationEnabled = false;
	}

	protected override void PumpLogToConverter()
	{
		Process converter = null;
		FileStream rawCopy = null;
		try
		{
			// Makes up to five attempts and stops as soon as a converter is running, i.e. once
			// some log data has been forwarded.
			for (int attempt = 0; attempt < 5 && converter == null; attempt++)
			{
				byte[] buffer = new byte[1048576];
				string logFile = m_LogFilePath;

				if (m_IsLxss)
				{
					string localLogFile = m_LocalLogFile?.FilePath;
					if (localLogFile == null)
						throw new Exception("Log file not created");

					using (FileStream logStream = new FileStream(localLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// On LXSS the shared file is polled. Reading past its current end
						// continues until valgrind exits or a stop is requested, and then the loop
						// moves on to the next attempt.
						for (;;)
						{
							int done = logStream.Read(buffer, 0, buffer.Length);
							if (done == 0)
							{
								if (ValgrindExited)
									break;
								if (StopRequested)
									break;
							}

							if (done != 0)
								ForwardLogData(buffer, done, ref converter, ref rawCopy);
						}
					}
					continue;
				}

				// For the FIFO case the host must be an LxssSession; its shell runs cat on the
				// FIFO in binary mode, and the output is read until cat exits.
				LxssSession lxssSession = Target.Host as LxssSession;
				if (lxssSession == null)
					throw new Exception("Don't know how to fetch " + logFile + " for this target");

				using (LxssCommand reader = lxssSession.Shell.StartCommand("cat \"" + logFile + "\"", null, ProcessFlags.BinaryOutput))
				{
					while (!reader.HasExited)
					{
						int done = reader.StandardOutput.Read(buffer, 0, buffer.Length);
						if (done > 0)
						{
							// A stop requested before any output has been seen abandons the pump
							// without starting a converter; the finally block still runs.
							if (StopRequested && !m_OutputDetected)
								return;

							ForwardLogData(buffer, done, ref converter, ref rawCopy);
						}
					}

					string message = string.Format("Valgrind reader process (attempt #{0}) exited with code {1}, valgrind process ", attempt, reader.ExitCode);
					message += ValgrindExited ? "has exited" : "is still running";
					message += ", ";
					message += converter == null ? "no output detected" : "report conversion started";
					Diagnostics2.Log.Info(message);
				}
			}

			// Five attempts with no data at all end in this exception.
			if (converter == null)
				throw new Exception("Failed to read any meaningful callgrind output from " + m_LogFilePath);

			// Closing standard input marks the end of the data, so the converter can finish and
			// WaitForExit can return.
			converter.StandardInput.BaseStream.Close();
			Diagnostics2.Log.Info("Finished sending data to profiler report converter");
			AppServices.InvokeOnUIThread(ShowBuildingStatus);
			converter.WaitForExit();
			Diagnostics2.Log.Info("Profiler report converter exited with code " + converter.ExitCode);
			// A nonzero exit is reported to the user, but OnReportCreated is still scheduled
			// afterwards.
			if (converter.ExitCode != 0)
				AppServices.Host.ReportError("Failed to convert profiler report. Use View->Other Windows->VisualGDB Diagnostics Console to view details.");

			AppServices.InvokeOnUIThread(OnReportCreated);
		}
		finally
		{
			// Also reached on exceptions and on the early return; it disposes the raw copy and the
			// converter when they exist.
			rawCopy?.Dispose();
			if (converter != null)
			{
				converter.StandardInput.BaseStream.Close();
				converter.Dispose();
			}
		}
	}

	void ForwardLogData(byte[] buffer, int count, ref Process converter, ref FileStream rawCopy)
	{
		// The first chunk sets m_LogDataReceived, which lets WaitForLogFile skip unblocking the
		// FIFO.
		if (!m_OutputDetected)
		{
			m_OutputDetected = true;
			m_LogDataReceived.Set();
		}

		// The converter starts lazily on the first chunk, after the report directory has been
		// created, so an empty log never produces a converter process.
		if (converter == null)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(m_ReportFile));
			converter = StartReportConverter();
			AppServices.InvokeOnUIThread(() => AppServices.Host.StatusBar.SetText("Analyzing profiler output..."));
			// The raw .callgrind copy next to the report receives exactly the bytes sent to the
			// converter, and only when KeepRawValgrindReports is set.
			if (AppServices.Host.Settings.Common.Profiling.KeepRawValgrindReports)
				rawCopy = File.Create(Path.ChangeExtension(m_ReportFile, ".callgrind"));
		}

		if (rawCopy != null)
			rawCopy.Write(buffer, 0, count);

		converter.StandardInput.BaseStream.Write(buffer, 0, count);
	}

	/// <summary>
	/// Quotes an argument using the Windows command-line rules: backslashes are doubled only before
	/// a quote or the closing quote. Example: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\",
	/// and null becomes "".
	/// </summary>
	static string QuoteArgument(string argument)
	{
		StringBuilder result = new StringBuilder("\"");
		int backslashes = 0;
		foreach (char ch in argument ?? "")
		{
			if (ch == '\\')
			{
				backslashes++;
				continue;
			}

			result.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			result.Append(ch);
		}

		result.Append('\\', backslashes * 2);
		result.Append('"');
		return result.ToString();
	}

	/// <summary>
	/// By default "-" is passed as the input argument while the caller writes the log into standard
	/// input; CreateSnapshot passes a quoted file path and its own output file instead.
	/// </summary>
	Process StartReportConverter(string input = "-", string outputFile = null)
	{
		Process process = new Process();
		process.StartInfo = new ProcessStartInfo
		{
			FileName = ConverterPath,
			Arguments = input + " " + QuoteArgument(outputFile ?? m_ReportFile) + " " + QuoteArgument(m_Settings.SessionName),
			UseShellExecute = false,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden,
			RedirectStandardInput = true,
			RedirectStandardError = true,
			RedirectStandardOutput = true,
		};

		Diagnostics2.Log.Info("Starting profiling report converter: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
		process.Start();
		// The handlers are attached before BeginErrorReadLine and BeginOutputReadLine, which start
		// the asynchronous line events, and every nonempty line goes to the diagnostics log.
		process.OutputDataReceived += OnConverterOutput;
		process.ErrorDataReceived += OnConverterOutput;
		process.BeginErrorReadLine();
		process.BeginOutputReadLine();
		return process;
	}

	void OnConverterOutput(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
			Diagnostics2.Log.Info(e.Data);
	}

	public void ShowProgressWindow()
	{
		LinuxProfilingProgressWindow window = new LinuxProfilingProgressWindow(this);
		// Profiling starts with the window's valgrind and log-reader callbacks before the window
		// is shown.
		StartProfiling(window.ValgrindInstanceCallabcks, window.ValgrindLogReaderCallbacks, false);
		AppServices.ShowWindow(window);
	}

	public ProfilingSnapshot CreateSnapshot()
	{
		if (GDBSession == null)
			throw new Exception("Cannot build a profiling state snapshot without an active session");

		ProfilingSnapshot snapshot = AppServices.NewSnapshot();
		using (ProfilingSnapshot rawDump = AppServices.NewSnapshot())
		{
			try
			{
				using (((GdbSessionScope)GDBSession).InterruptTarget(false))
				{
					// The directory is listed before and after "monitor dump"; exactly one new
					// file starting with DumpFilePrefix must appear, and it is taken as the dump.
					string[] filesBefore = DataExtensions.ArraySelect(Target.FileSystem.ListDirectory(TargetDirectory, DumpKind.Files).GetEntries(), entry => entry.Name);
					if (filesBefore == null)
						throw new Exception("Failed to list " + TargetDirectory);

					if (GDBSession.ExecuteCommand("monitor dump", new object[0])?.Succeeded != true)
						throw new Exception("Failed to dump valgrind state");

					string[] filesAfter = DataExtensions.ArraySelect(Target.FileSystem.ListDirectory(TargetDirectory, DumpKind.Files).GetEntries(), entry => entry.Name);
					if (filesAfter == null)
						throw new Exception("Failed to list " + TargetDirectory);

					string[] newDumps = filesAfter.Except(filesBefore).Where(file => file.StartsWith(DumpFilePrefix)).ToArray();
					if (newDumps.Length != 1)
					{
						if (m_IsLxss)
							throw new Exception("Live snapshots are not supported on LXSS targets yet");
						throw new Exception("Failed to locate the newly created dump file in " + TargetDirectory);
					}

					string error;
					if (!Target.DownloadFile(PathJoiner.Combine(TargetDirectory, newDumps[0]), rawDump.FilePath, out error, null))
						throw new Exception("Failed to fetch " + TargetDirectory + "/" + newDumps[0] + ": " + error);

					// The downloaded dump is converted into the snapshot file. If the converter
					// runs longer than 500 ms, a cancellable progress dialog waits for it, and
					// cancelling kills the process.
					Process converter = StartReportConverter(string.Format("\"{0}\"", rawDump.FilePath), snapshot.FilePath);
					if (!converter.WaitForExit(500))
						AppServices.RunWithProgress(() => converter.WaitForExit(), "Converting Valgrind report", "Converting Valgrind report...", true, () => converter.Kill());

					if (converter.ExitCode != 0)
						throw new Exception("Profiler report converter exited with code " + converter.ExitCode);

					return snapshot;
				}
			}
			catch
			{
				// On any failure the snapshot is disposed before rethrowing; rawDump is disposed
				// by its using block either way, and on success the caller owns the snapshot.
				snapshot?.Dispose();
				throw;
			}
		}
	}

	protected override void WaitForLogFile()
	{
		// Runs only on non-LXSS targets, where the log is a FIFO. Opening a FIFO for reading
		// blocks until some writer opens it, so the echo in UnblockLogFifo lets a reader stuck in
		// open proceed.
		if (!m_LogDataReceived.WaitOne(2000) && !m_IsLxss)
			new Thread(UnblockLogFifo).Start();

		base.WaitForLogFile();
	}

	void ShowBuildingStatus()
	{
		AppServices.Host.StatusBar.SetText("Building " + m_ReportFile + "...");
	}

	void OnReportCreated()
	{
		AppServices.Host.StatusBar.SetText("Profiling report created.");
		AppServices.Host?.ProfilingReports?.OpenReport(m_ReportFile, m_Settings.SessionName, true);
	}

	void UnblockLogFifo()
	{
		try
		{
			// Writes to the FIFO only to open it from the writing side; any failure is ignored.
			Target.RunCommand("echo", "> \"" + m_LogFilePath + "\"", null, null, null, -1, CommandFlags.None);
		}
		catch
		{
		}
	}
}
