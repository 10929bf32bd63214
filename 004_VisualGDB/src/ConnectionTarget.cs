using System;
using System.Collections.Generic;
using VisualGDBExtensibility;

/// <summary>
/// Where a <see cref="CommandRunner2"/> runs its commands and puts its files: this computer, an
/// SSH host, a Linux subsystem or a custom target.
/// </summary>
public interface ConnectionTarget : IDisposable
{
	CommandChannel StartProcess(ILineListener listener, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, CommandFlags flags);
	IPipedProcess StartPipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, CommandFlags flags);

	/// <summary>
	/// Copies the files (and the in-memory files) to their remote paths under baseDirectory; true
	/// when all of them got there.
	/// </summary>
	bool RunCopyScript(string baseDirectory, IEnumerable<FileMapping> files, IEnumerable<MemoryUploadedFile> memoryFiles, OutputLineHandler output, BoundsChangedHandler progress = null, TransferErrorHandler errorHandler = null);

	/// <summary>
	/// Packs the contents of directory with tar (mode holds the tar letters before 'f', e.g. "cz")
	/// into resultFile.
	/// </summary>
	bool PackArchive(string directory, string resultFile, string mode, out string error, OutputLineHandler output);

	byte[] ReadFileHeader(string remotePath, int bytesToRead);
	bool TryCopyFromLinux(string remotePath, string windowsPath, out string error, SimpleProgressHandler progress = null);
	string TempDirectory { get; }
	ExpectedEnvironmentStyle ExpectedStyle { get; }
}
