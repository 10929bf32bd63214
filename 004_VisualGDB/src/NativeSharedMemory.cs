using System;
using System.Diagnostics;

/// <summary>
/// Runs a pre-packaged toolchain installer. The installer reports its progress through shared
/// memory, but the layout of that block cannot be worked out from this program's code, so the
/// installer runs without progress reports (GetProgress answers -1: unknown).
/// </summary>
internal class NativeSharedMemory : IDisposable
{
	private readonly string m_InstallerPath;
	private Process m_Process;

	public NativeSharedMemory(string installerPath)
	{
		m_InstallerPath = installerPath;
	}

	/// <summary>
	/// Starts the installer for targetDirectory; elevated runs it with administrator rights.
	/// </summary>
	public void Start(string targetDirectory, bool elevated)
	{
		var startInfo = new ProcessStartInfo(m_InstallerPath, "\"" + targetDirectory + "\"") { UseShellExecute = elevated };
		if (elevated)
			startInfo.Verb = "runas";
		m_Process = Process.Start(startInfo);
	}

	public bool WaitForExit(int milliseconds) => m_Process.WaitForExit(milliseconds);

	public bool IsRunning => m_Process != null && !m_Process.HasExited;

	public long GetProgress(int scale) => -1L;

	/// <summary>
	/// Null if the installer succeeded, else what went wrong.
	/// </summary>
	public string Error
	{
		get
		{
			if (!m_Process.HasExited)
				return null;
			return m_Process.ExitCode == 0 ? null : "The toolchain installer failed with exit code " + m_Process.ExitCode;
		}
	}

	public void Dispose()
	{
		m_Process?.Dispose();
	}
}
