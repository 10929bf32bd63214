using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// The smart terminal as a portable tool window: the model that the package's
	/// SmartTerminalToolWindowObject hosts, and that the projects open to run their tools (idf.py,
	/// picotool) in the project's directory and build environment.
	/// </summary>
	public static class SmartTerminalToolWindow
	{
		/// <summary>
		/// A terminal view over a command line: a line typed there runs as a command in the current
		/// directory on the machine of that directory (through the target), or, while a command
		/// runs, is sent to it as input; "cd DIR" changes the current directory. What the commands
		/// print shows in the view.
		/// </summary>
		public class ModelImpl : IPortableToolWindow, IDisposable
		{
			static readonly TerminalDimensions DefaultSize = new TerminalDimensions(80, 24);

			readonly ISmartTerminalTarget _Target;
			readonly TerminalSession _Output = new TerminalSession();
			readonly DockPanel _Control = new DockPanel();
			readonly TextBox _CommandLine = new TextBox();
			IPresentableTerminalSession _Running;
			DocumentPath _CurrentDirectory = new DocumentPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

			/// <summary>
			/// The services and the GUI service are those of the package; the terminal needs
			/// neither.
			/// </summary>
			public ModelImpl(ISmartTerminalTarget target, ServiceContainer services, PortableGUIService guiService)
			{
				_Target = target ?? throw new ArgumentNullException(nameof(target));
				DockPanel.SetDock(_CommandLine, Dock.Bottom);
				_CommandLine.KeyDown += OnCommandLineKeyDown;
				_Control.Children.Add(_CommandLine);
				_Control.Children.Add(new AdvancedTerminalPresenter { Session = _Output });
			}

			public string Name => "Smart Terminal";

			public object Control => _Control;

			public event EventHandler TitleChanged;

			/// <summary>
			/// The directory that typed commands run in; a directory that the target does not
			/// accept throws.
			/// </summary>
			public DocumentPath CurrentDirectory
			{
				get => _CurrentDirectory;
				set => _CurrentDirectory = _Target.ValidateDirectory(value);
			}

			/// <summary>
			/// Runs the command in its working directory, which becomes the current one; a command
			/// that still runs is stopped first.
			/// </summary>
			public void StartCommand(TerminalProcessRequest command)
			{
				if (command == null)
					throw new ArgumentNullException(nameof(command));
				StopRunningCommand();
				if (command.WorkingDirectory.IsValid)
					_CurrentDirectory = command.WorkingDirectory;
				_Output.PostEventFromAnyThread(command.WorkingDirectory + "> " + command.CommandLine + Environment.NewLine);

				var session = _Target.StartCommand(new TerminalCommandRequest(command, DefaultSize));
				_Running = session;
				new Thread(() => ShowOutputUntilExit(session)) { IsBackground = true, Name = "Smart terminal output" }.Start();
			}

			void ShowOutputUntilExit(IPresentableTerminalSession session)
			{
				try
				{
					var decoder = Encoding.UTF8.GetDecoder();
					byte[] buffer = new byte[4096];
					char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
					int done;
					while ((done = session.OutputStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						int count = decoder.GetChars(buffer, 0, done, chars, 0);
						_Output.PostEventFromAnyThread(new string(chars, 0, count));
					}

					int? exitCode;
					while ((exitCode = session.TryWait(1000)) == null && Interlocked.CompareExchange(ref _Running, null, null) == session)
					{
					}
					if (exitCode.HasValue)
						_Output.PostEventFromAnyThread(string.Format("[exit code {0}]{1}", exitCode.Value, Environment.NewLine));
				}
				catch (Exception ex)
				{
					// Reading stops with an error once the command was stopped from here.
					if (Interlocked.CompareExchange(ref _Running, null, null) == session)
						_Output.PostEventFromAnyThread(ex.Message + Environment.NewLine);
				}
				finally
				{
					if (Interlocked.CompareExchange(ref _Running, null, session) == session)
						session.Dispose();
				}
			}

			void StopRunningCommand()
			{
				Interlocked.Exchange(ref _Running, null)?.Dispose();
			}

			void OnCommandLineKeyDown(object sender, KeyEventArgs e)
			{
				if (e.Key != Key.Enter)
					return;
				e.Handled = true;
				string line = _CommandLine.Text;
				_CommandLine.Clear();
				try
				{
					RunLine(line);
				}
				catch (Exception ex)
				{
					_Output.PostEventFromAnyThread(ex.Message + Environment.NewLine);
				}
			}

			void RunLine(string line)
			{
				var running = _Running;
				if (running != null)
				{
					byte[] input = Encoding.UTF8.GetBytes(line + "\n");
					running.InputStream.Write(input, 0, input.Length);
					running.InputStream.Flush();
					return;
				}

				string command = line.Trim();
				if (command.Length == 0)
					return;
				if (command == "cd" || command.StartsWith("cd ", StringComparison.Ordinal))
				{
					string directory = command.Substring(2).Trim().Trim('"');
					if (directory.Length > 0)
						CurrentDirectory = ResolveDirectory(directory);
					_Output.PostEventFromAnyThread(_CurrentDirectory + Environment.NewLine);
					return;
				}
				StartCommand(new TerminalProcessRequest(command, _CurrentDirectory, null));
			}

			DocumentPath ResolveDirectory(string directory)
			{
				if (_Target.IsWindows(_CurrentDirectory))
					return new DocumentPath(Path.Combine(_CurrentDirectory.FullPath, directory), _CurrentDirectory.TargetID);
				if (directory.StartsWith("/", StringComparison.Ordinal))
					return new DocumentPath(directory, _CurrentDirectory.TargetID);
				return new DocumentPath(_CurrentDirectory.FullPath.TrimEnd('/') + "/" + directory, _CurrentDirectory.TargetID);
			}

			/// <summary>
			/// A focused window gives the keyboard to the command line.
			/// </summary>
			public void OnFocusStateChanged(FocusState newState)
			{
				if (newState == FocusState.Focused)
					_CommandLine.Focus();
			}

			public void Dispose() => StopRunningCommand();
		}
	}
}
