/*
 * Runs a connection test against a started GDB stub on a background thread and shows the stub
 * output in a terminal. The thread waits for the stub and connects to its endpoint, which is
 * either a TCP port or an already open stream. It then sends a register read packet and judges the
 * reply, posting every UI update back through the cross-thread invoker. Closing the window
 * terminates the stub tool, sets the cancel event to release waits, and closes the active stream
 * to end a blocked read.
 */
using BSPEngine;
using Dravidor;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using GardaTec.Terminal;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.Portable.Debugging.SettingsEditors
{
	public partial class DebugMethodTestWindow : Window
	{
		public ModelImpl Model { get; } = new ModelImpl();

		PortableCrossThreadInvoker _Invoker;
		IGDBStubInstance _Stub;
		Thread _TestThread;
		/// <summary>
		/// Set by OnClosing and passed to the startup wait and the connect wait, so both return
		/// once the window closes.
		/// </summary>
		ManualResetEvent _CancelEvent;
		string _RemoteHostName;
		ICustomDebugMethodConfigurator _Configurator;
		bool _ResumeAfterTest;
		/// <summary>
		/// Held only while the probe runs, so OnClosed can close it and break a blocked ReadByte.
		/// </summary>
		Stream _ActiveGDBStream;
		/// <summary>
		/// Set in OnClosed; the failure handler checks it so it does not touch a closed window.
		/// </summary>
		bool _Closed;

		public DebugMethodTestWindow(IGDBStubInstance stub, ICustomDebugMethodConfigurator configurator, bool resumeAfterTest, string remoteHostName)
		{
			InitializeComponent();
			terminal.Session = Model.TerminalBackend;
			_Invoker = new PortableCrossThreadInvoker();
			_Stub = stub;
			_Configurator = configurator;
			_ResumeAfterTest = resumeAfterTest;
			_CancelEvent = new ManualResetEvent(false);
			_RemoteHostName = remoteHostName;
			Model.TerminalBackend.OnExitOrDetach += _ => btnTerminate.IsEnabled = false;
			Model.AttachTool(stub.Tool);
			// Without a tool there is nothing to terminate, so the button is hidden.
			if (stub.Tool == null)
				btnTerminate.SetVisibilityPortable(false);
			_TestThread = new Thread(TestThreadBody);
			_TestThread.Start();
		}

		/// <summary>
		/// Queues the action on the UI thread without waiting, so the test thread never blocks on
		/// the dispatcher.
		/// </summary>
		void BeginInvoke(Action a) => _Invoker.InvokeAsync(a, DispatchPriority.Normal);

		void UpdateProgressText(string text)
		{
			BeginInvoke(() => txtProgress.Text = text);
		}

		void ReportCompletion(string text)
		{
			BeginInvoke(() =>
			{
				txtProgress.Text = "Settings tested successfully.";
				Dialogs2.ShowMessage(text);
			});
		}

		void ThrowTestFailedException()
		{
			// Lets the configurator, on the UI thread, adjust settings from the stub's error. If
			// it does, the test ends as a cancellation, which closes the window without an error
			// dialog.
			if (AppHost.Invoke(() => _Configurator.TryFixSettingsFromStubError(_Stub)))
				throw new OperationCanceledException();

			throw new Exception(_Stub.TryGetMeaningfulErrorMessageFromStubOutput() ?? "Stub exited before a gdb connection could be made");
		}

		void TestThreadBody()
		{
			try
			{
				UpdateProgressText("Waiting for the stub to initialize...");
				_Stub.WaitForToolToStart(_CancelEvent);
				var ep = _Stub.LocalGDBEndpoint;
				bool endpointIsNetwork = false;
				// A null endpoint gives nothing to probe, so only a successful stub start is
				// reported.
				if (ep == null)
					ReportCompletion("Your settings appear to be valid, however this debug method does not support in-depth connection testing.");
				else
				{
					UpdateProgressText("Connecting to stub...");

					Stream stream;
					if (ep is int)
					{
						var tcp = new TcpClient();
						try
						{
							var ar = tcp.BeginConnect(_RemoteHostName ?? "localhost", (int)ep, null, null);
							// If the stub has already exited, the test fails at once instead of
							// waiting on the connection.
							if (_Stub?.Tool?.IsRunning == false)
								ThrowTestFailedException();
							// Nulls are filtered out, and the cancel event always exists. So index
							// 0 is the connect finishing, 1 is cancel, and 2 is the tool's event,
							// present only for an AsyncTool.
							switch (WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, _CancelEvent, (_Stub.Tool as AsyncTool)?.Event }.Where(x => x != null).ToArray()))
							{
								case 1:
									throw new OperationCanceledException();
								case 2:
									ThrowTestFailedException();
									break;
							}
							// EndConnect throws if the connection failed; the catch below closes
							// the client before rethrowing.
							tcp.EndConnect(ar);
							stream = tcp.GetStream();
						}
						catch
						{
							tcp.Close();
							throw;
						}
					}
					else if (ep is Stream)
					{
						stream = (Stream)ep;
						endpointIsNetwork = true;
					}
					else
					{
						throw new Exception("Unknown GDB endpoint reported by the stub");
					}

					_ActiveGDBStream = stream;
					try
					{
						// The GDB remote protocol 'g' packet, which asks for all registers; 67 is
						// its checksum.
						var probe = System.Text.Encoding.ASCII.GetBytes("$g#67");
						stream.Write(probe, 0, probe.Length);

						bool startedReply = false;
						var receivedPacket = new System.Collections.Generic.List<byte>();
						// remainingBytes stays negative until '#' sets it to 2. The decrement then
						// allows one more byte after '#' before the loop stops. Bytes before the
						// first '$', such as '+' acknowledgements, are skipped.
						for (int remainingBytes = -1; remainingBytes != 0; remainingBytes--)
						{
							int nextByte = stream.ReadByte();
							if (nextByte == -1)
								throw new Exception("The gdb stub closed the connection before sending a complete reply");
							var ch = (byte)nextByte;
							if (!startedReply)
							{
								if (ch != '$')
									continue;
								startedReply = true;
							}

							if (ch == '#')
								remainingBytes = 2;

							receivedPacket.Add(ch);

							// Reply bytes are echoed to the terminal only for stream endpoints.
							if (endpointIsNetwork)
								Model.TerminalBackend.PostEventFromAnyThread(Encoding.ASCII.GetString(new byte[] { ch }));
						}

						// For example, "$00ab#c" becomes "00ab#c", and the register hex is the
						// part before '#'.
						var str = Encoding.ASCII.GetString(receivedPacket.ToArray()).TrimStart('+', '$');
						int checksumIndex = str.IndexOf('#');
						if (checksumIndex == -1)
							throw new Exception("Unexpected reply from gdb stub: " + str);

						var values = str.Substring(0, checksumIndex);
						if (values.EndsWith("OK"))	//Some stubs return OK at the end of their regular reply
							values = values.Substring(0, values.Length - 2);

						// Counts characters other than '0' and 'f', since a dump of only zeros or
						// ones is reported as a wiring problem.
						int nonZeroValues = 0;
						foreach (var ch in values.ToLower())
						{
							if (ch != '0' && ch != 'f')
								nonZeroValues++;
							if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f') && ch != 0)
								throw new Exception("Invalid non-hex characters in gdb register dump: " + values);
						}

						// The test passes when more than one in thirty characters is neither '0'
						// nor 'f'. For 300 characters, 300/30 = 10, so at least 11 are needed.
						if (nonZeroValues > 0 && nonZeroValues > values.Length / 30)
							ReportCompletion($"Connection test succeeded. If you encounter problems while debugging, please double-check the gdb stub output for warnings and hints.");
						else
						{
							if (values.Length == 0)
								throw new Exception($"VisualGDB could not read the device registers. Please check your settings.");

							// The first character picks the reported value: '0' is shown as 0, and
							// anything else, such as 'f', as -1.
							var reply = (values[0] == '0') ? "0" : "-1";

							throw new Exception($"{(nonZeroValues == 0 ? "All" : "Almost all")} reported device registers have a value of {reply}. This typically indicates JTAG/SWD wiring problems. Please double-check your board layout and debug connection.");
						}
					}
					finally
					{
						// Runs whether the probe passed or failed: the stream is closed, the
						// target is optionally resumed with errors ignored, and the stub is
						// terminated.
						_ActiveGDBStream = null;
						stream.Close();

						try
						{
							if (_ResumeAfterTest)
								(_Stub as IGDBStubInstance2)?.ResumeTarget();
						}
						catch
						{
						}
						_Stub?.Tool?.TerminateProgram();
					}
				}

			}
			catch (Exception ex)
			{
				// Failures are shown on the UI thread. A cancellation just closes the window, and
				// nothing happens if the window is already closed.
				BeginInvoke(() =>
				{
					if (_Closed)
						return;

					txtProgress.Text = "Connection test failed";
					if (ex is OperationCanceledException)
						Close();
					else
						Dialogs2.ShowException(ex);
				});
			}
		}


		protected override void OnClosing(CancelEventArgs e)
		{
			// Terminating the tool and setting the cancel event lets a wait on the test thread
			// return.
			_Stub.Tool?.TerminateProgram();
			_CancelEvent.Set();
			base.OnClosing(e);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Terminate_Click(object sender, RoutedEventArgs e)
		{
			_Stub.Tool?.TerminateProgram();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);

			try
			{
				_Closed = true;
				// Closing the stream makes a pending read on the test thread fail, which ends that
				// thread.
				_ActiveGDBStream?.Close();
			}
			catch
			{
			}
		}

		private void CopyAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				terminal.CopyToClipboard(TerminalPresenter.TextCopyScope.EntireDocument);
			}
			catch
			{

			}
		}

		private void CopyCommandLine_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only an AsyncTool exposes a command line to copy.
				if(_Stub.Tool is AsyncTool)
					PortableClipboardAccessor.TrySetText(this, ((AsyncTool)_Stub.Tool).Action.CommandLine);
			}
			catch
			{

			}
		}

		public class ModelImpl : ObservableBase
		{
			internal void AttachTool(IExternalToolInstance tool)
			{
				// A CommandArgs2 tool is attached live to the terminal; otherwise any text it has
				// already produced is posted once.
				if (tool is CommandArgs2)
					TerminalBackend.AttachToProgram((CommandArgs2)tool, false, null);
				else if (tool?.AllText != null)
					TerminalBackend.PostEventFromAnyThread(tool.AllText);
			}

			public TerminalSession TerminalBackend { get; } = new TerminalSession();
		}

	}
}
