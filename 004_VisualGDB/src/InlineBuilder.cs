using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using VisualGDB;
using VisualGDB.Builder;
using VisualGDBExtensibility;

/// <summary>
/// The inline build: the IDE (new InlineBuilder() in its process) listens on a named pipe that
/// carries its process ID; the command-line program started by the IDE's build (/vspid:) hands
/// the project to it (InlineBuilder.Create, Build), the IDE builds it with its own loaded state
/// and connections, and the lines of the build come back through the pipe.
/// </summary>
internal class InlineBuilder : IDisposable
{
	const string PipeNamePrefix = "VisualGDB_InlineBuild_";
	const int ConnectTimeout = 2000;

	const byte LineRecord = 1, ResultRecord = 0, ErrorRecord = 2;

	readonly string _PipeName;
	readonly Thread _ListenerThread;
	NamedPipeServerStream _CurrentServer;
	volatile bool _Disposed;

	/// <summary>
	/// Starts listening for builds in this (the IDE's) process.
	/// </summary>
	public InlineBuilder()
	{
		_PipeName = PipeNamePrefix + Process.GetCurrentProcess().Id;
		_ListenerThread = new Thread(ListenerThreadBody) { IsBackground = true, Name = "Inline builder" };
		_ListenerThread.Start();
	}

	InlineBuilder(int processID)
	{
		_PipeName = PipeNamePrefix + processID;
	}

	/// <summary>
	/// A client for the IDE with the given process ID; null when no IDE is given (0), so that the
	/// project is built by the command-line program itself.
	/// </summary>
	public static InlineBuilder Create(int builderId)
	{
		if (builderId == 0)
			return null;
		return new InlineBuilder(builderId);
	}

	/// <summary>
	/// Builds the project in the IDE and hands the lines of its log to the sink. Throws
	/// InlineBuildPipes.PipeConnectionException when the IDE cannot be reached, and an exception with the IDE's
	/// message when the IDE could not build.
	/// </summary>
	public bool Build(BuildMode mode, ProjectBuilder.ProjectLaunchInfo info, IFormattedBuildLogLineSink sink)
	{
		using (var pipe = new NamedPipeClientStream(".", _PipeName, PipeDirection.InOut))
		{
			try
			{
				pipe.Connect(ConnectTimeout);
			}
			catch (Exception ex) when (ex is TimeoutException || ex is IOException)
			{
				throw new InlineBuildPipes.PipeConnectionException(_PipeName, ex);
			}

			var writer = new BinaryWriter(pipe, Encoding.UTF8);
			var reader = new BinaryReader(pipe, Encoding.UTF8);
			WriteRequest(writer, mode, info);
			writer.Flush();

			for (;;)
			{
				switch (reader.ReadByte())
				{
					case LineRecord:
						string originalLine = reader.ReadString();
						string formattedLine = reader.ReadString();
						sink?.OutputBuildMessage(originalLine, formattedLine);
						break;
					case ResultRecord:
						return reader.ReadBoolean();
					case ErrorRecord:
						throw new Exception(reader.ReadString());
					default:
						throw new InvalidDataException("Unexpected reply from the inline builder");
				}
			}
		}
	}

	static void WriteRequest(BinaryWriter writer, BuildMode mode, ProjectBuilder.ProjectLaunchInfo info)
	{
		var settings = info.BuildSettings ?? new ProjectBuilder.BuildSettings();
		writer.Write((int)mode);
		foreach (var value in new[] { info.ProjectFile, info.SettingsFile, settings.Configuration, settings.Platform, settings.SolutionPath, settings.TargetPath, settings.GeneratedMakefile, settings.WorkingDirectory, settings.CancelEvent })
			WriteOptionalString(writer, value);
	}

	static ProjectBuilder.ProjectLaunchInfo ReadRequest(BinaryReader reader, out BuildMode mode)
	{
		mode = (BuildMode)reader.ReadInt32();
		var info = new ProjectBuilder.ProjectLaunchInfo { ProjectFile = ReadOptionalString(reader), SettingsFile = ReadOptionalString(reader) };
		info.BuildSettings = new ProjectBuilder.BuildSettings
		{
			Configuration = ReadOptionalString(reader),
			Platform = ReadOptionalString(reader),
			SolutionPath = ReadOptionalString(reader),
			TargetPath = ReadOptionalString(reader),
			GeneratedMakefile = ReadOptionalString(reader),
			WorkingDirectory = ReadOptionalString(reader),
			CancelEvent = ReadOptionalString(reader),
		};
		return info;
	}

	static void WriteOptionalString(BinaryWriter writer, string value)
	{
		writer.Write(value != null);
		if (value != null)
			writer.Write(value);
	}

	static string ReadOptionalString(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;

	/// <summary>
	/// Serves one build at a time until the builder is disposed.
	/// </summary>
	void ListenerThreadBody()
	{
		while (!_Disposed)
		{
			try
			{
				using (var pipe = new NamedPipeServerStream(_PipeName, PipeDirection.InOut, 1))
				{
					_CurrentServer = pipe;
					if (_Disposed)
						break;
					pipe.WaitForConnection();
					ServeBuild(pipe);
				}
			}
			catch (Exception ex)
			{
				if (_Disposed)
					break;
				Diagnostics2.Log.Error(ex, "Inline builder");
			}
		}
	}

	static void ServeBuild(Stream pipe)
	{
		var reader = new BinaryReader(pipe, Encoding.UTF8);
		var writer = new BinaryWriter(pipe, Encoding.UTF8);
		var info = ReadRequest(reader, out var mode);
		bool result;
		try
		{
			var settings = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(info.SettingsFile, info.ProjectFile));
			using (var builder = new ProjectBuilder(settings, info, new PipeSink(writer), mode, ContextFlags.Default, true))
				result = builder.Build(mode);
		}
		catch (Exception ex)
		{
			writer.Write(ErrorRecord);
			writer.Write(ex.Message);
			writer.Flush();
			return;
		}
		writer.Write(ResultRecord);
		writer.Write(result);
		writer.Flush();
	}

	/// <summary>
	/// Sends the lines of a build served for the command-line program back to it.
	/// </summary>
	class PipeSink : IFormattedBuildLogLineSink
	{
		readonly BinaryWriter _Writer;

		public PipeSink(BinaryWriter writer)
		{
			_Writer = writer;
		}

		public void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage equivalentStructuredMessage = default(BuildMessage))
		{
			lock (_Writer)
			{
				_Writer.Write(LineRecord);
				_Writer.Write(originalLine ?? "");
				_Writer.Write(vsFriendlyLine ?? originalLine ?? "");
				_Writer.Flush();
			}
		}
	}

	/// <summary>
	/// Stops listening: the pipe that waits for the next build is closed.
	/// </summary>
	public void Dispose()
	{
		_Disposed = true;
		try
		{
			_CurrentServer?.Dispose();
		}
		catch (Exception)
		{
		}
	}
}
