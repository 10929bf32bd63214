using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ClangEngine;

/// <summary>
/// The C/C++ engine as the language service sees it. Out of process, the engine host (part 003,
/// CppEngineHost.CppEngineHost.Run) publishes one instance over .NET Remoting IPC; in process, the
/// service creates one itself. Calls are handed on to the native engine.
/// </summary>
public class CppEngineProxy : MarshalByRefObject, IDisposable
{
	public const string ObjectUri = "CppEngineProxy";

	readonly ClangEngine.NativeEngine m_Engine = new ClangEngine.NativeEngine();
	readonly List<string> m_ProjectNames = new List<string>();

	/// <summary>
	/// The published object lives as long as its host process.
	/// </summary>
	public override object InitializeLifetimeService() => null;

	/// <summary>
	/// Starts the host program that lies beside the core library. Its command line is the IPC
	/// port name, the object URI and this process's ID, as CppEngineHost.Run reads them;
	/// channelUri is where the host publishes its CppEngineProxy.
	/// </summary>
	public static Process StartHostProcess(string exeName, out string channelUri)
	{
		string portName = "CppEngineHost_" + Guid.NewGuid().ToString("N");
		channelUri = "ipc://" + portName + "/" + ObjectUri;
		var exe = Path.Combine(Path.GetDirectoryName(typeof(CppEngineProxy).Assembly.Location), exeName);
		var startInfo = new ProcessStartInfo(exe, $"{portName} {ObjectUri} {Process.GetCurrentProcess().Id}")
		{
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		return Process.Start(startInfo);
	}

	public void EnableCrashDumps(string dumpPath, string reporterExe) => m_Engine.EnableCrashDumps(dumpPath, reporterExe);

	public EngineInfo GetEngineInfo() => new EngineInfo
	{
		Version = ClangEngine.NativeEngine.Version,
		ProcessId = Process.GetCurrentProcess().Id,
		Is64Bit = Environment.Is64BitProcess,
	};

	/// <summary>
	/// The analyzer checkers that the engine enables for a compiler command line.
	/// </summary>
	public AnalyzerFlagSet ParseAnalyzerFlags(string[] compilerArguments) => new AnalyzerFlagSet { EnabledCheckers = m_Engine.GetEnabledCheckers(compilerArguments) };

	/// <summary>
	/// One keyword a line, each behind a one-character marker.
	/// </summary>
	public string GetAnnotatedKeywords() => string.Join("\n", m_Engine.GetAnnotatedKeywords());

	public RemoteTextBuffer CreateTextBuffer() => new RemoteTextBuffer(m_Engine);

	/// <summary>
	/// Header discovery runs in the engine for all of its projects.
	/// </summary>
	public void RetryHeaderDiscovery() => m_Engine.RetryHeaderDiscovery();

	public void CancelHeaderSearch() => m_Engine.CancelHeaderDiscovery();

	/// <summary>
	/// Takes the engine's queued messages, waiting up to timeoutMs for the first one.
	/// </summary>
	public EngineMessage[] ReadMessages(int timeoutMs)
	{
		var diagnostics = m_Engine.ReadDiagnostics(timeoutMs);
		var result = new EngineMessage[diagnostics.Length];
		for (int i = 0; i < diagnostics.Length; i++)
			result[i] = new EngineMessage.Diagnostic { Severity = diagnostics[i].Severity, Text = diagnostics[i].Text, Timestamp = diagnostics[i].Time };
		return result;
	}

	public byte[] SaveState()
	{
		var state = new PersistedEngineState { EngineVersion = ClangEngine.NativeEngine.Version };
		lock (m_ProjectNames)
			state.ProjectNames = m_ProjectNames.ToArray();
		using (var stream = new MemoryStream())
		{
			new BinaryFormatter().Serialize(stream, state);
			return stream.ToArray();
		}
	}

	public static PersistedEngineState LoadState(byte[] data)
	{
		using (var stream = new MemoryStream(data))
			return (PersistedEngineState)new BinaryFormatter().Deserialize(stream);
	}

	/// <summary>
	/// The formatting styles that the engine knows by name, each with its configuration text.
	/// </summary>
	public KeyValuePair<string, string>[] GetBuiltinFormattingStyles()
	{
		var result = new KeyValuePair<string, string>[ClangEngine.NativeEngine.BuiltinStyles.Length];
		for (int i = 0; i < result.Length; i++)
			result[i] = new KeyValuePair<string, string>(ClangEngine.NativeEngine.BuiltinStyles[i], ClangEngine.NativeEngine.GetStyleConfiguration(ClangEngine.NativeEngine.BuiltinStyles[i]));
		return result;
	}

	public void Dispose() => m_Engine.Dispose();

	[Serializable]
	public class EngineInfo
	{
		public string Version;
		public int ProcessId;
		public bool Is64Bit;
	}

	[Serializable]
	public class AnalyzerFlagSet
	{
		public string[] EnabledCheckers;
	}
}
