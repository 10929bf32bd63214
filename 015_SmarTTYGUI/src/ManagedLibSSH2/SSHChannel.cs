using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ManagedLibSSH2
{
	/// <summary>
	/// One channel of an <see cref="SSHSession"/>: an interactive shell on a pseudo-terminal, or a
	/// command whose output is read from <see cref="OutputStream"/>. A shell opens when it is first
	/// activated, so the size and mode set before that are the ones the server gets.
	/// </summary>
	public class SSHChannel : IDisposable
	{
		public delegate void DataHandler(SSHChannel sender, byte[] data, int offset, int count, bool isStdErr);

		readonly SSHSession _Session;
		readonly string _TerminalType, _InitialCommand;
		SshCommand _Command;
		IAsyncResult _CommandResult;
		ShellStream _Shell;
		Thread _Reader;
		DataHandler _DataHandler;
		Action<SSHChannel> _ExitHandler;
		int _Columns = 80, _Lines = 24;
		TerminalMode _Mode;
		bool _Disposed;

		public PtyAttachMode PtyAttachMode { get; set; } = PtyAttachMode.RequireAttach;

		internal SSHChannel(SSHSession session, string terminalType, string initialCommand, TerminalMode mode)
		{
			_Session = session;
			_TerminalType = terminalType ?? "xterm";
			_InitialCommand = initialCommand;
			_Mode = mode;
		}

		internal SSHChannel(SSHSession session, SshCommand command)
		{
			_Session = session;
			_Command = command;
			PtyAttachMode = PtyAttachMode.NoTerminal;
			_CommandResult = command.BeginExecute();
		}

		public bool IsShell => _Command == null;

		/// <summary>
		/// Sets the pseudo-terminal mode that the shell is opened with.
		/// </summary>
		public void SetupXTerm(TerminalMode mode)
		{
			_Mode = mode;
		}

		/// <summary>
		/// What is written here goes to the remote side: the shell's input or the command's stdin.
		/// </summary>
		public Stream Stream
		{
			get
			{
				if (IsShell)
					return new CountingStream(OpenShell(), _Session, true);
				return new CountingStream(_Command.CreateInputStream(), _Session, true);
			}
		}

		/// <summary>
		/// The output of a command (for a shell: everything the terminal receives). Read to the end,
		/// it ends when the command exits.
		/// </summary>
		public Stream OutputStream => IsShell ? (Stream)OpenShell() : new CountingStream(_Command.OutputStream, _Session, false);

		/// <summary>
		/// The exit code of a finished command (waits for it); null for a shell or when the server
		/// sent none.
		/// </summary>
		public int? ExitCode
		{
			get
			{
				if (IsShell)
					return null;
				_Command.EndExecute(_CommandResult);
				return _Command.ExitStatus;
			}
		}

		public void SetDataHandler(DataHandler handler) => _DataHandler = handler;
		public void SetExitHandler(Action<SSHChannel> handler) => _ExitHandler = handler;

		/// <summary>
		/// Starts (or stops) handing received data to the data handler. Once the remote side ends,
		/// the exit handler runs once.
		/// </summary>
		public void SetActive(bool active)
		{
			if (!active || _Reader != null)
				return;
			Stream source = OutputStream;
			_Reader = new Thread(() => ReadLoop(source)) { IsBackground = true, Name = "SSH channel reader" };
			_Reader.Start();
		}

		void ReadLoop(Stream source)
		{
			byte[] buffer = new byte[65536];
			try
			{
				for (;;)
				{
					int done = source.Read(buffer, 0, buffer.Length);
					if (done <= 0)
						break;
					if (IsShell)
						_Session.CountReceived(done);
					_DataHandler?.Invoke(this, buffer, 0, done, false);
				}
			}
			catch (Exception)
			{
			}
			if (!_Disposed)
				_ExitHandler?.Invoke(this);
		}

		/// <summary>
		/// Tells the server the new size of the terminal, in characters (and pixels, 0 if unknown).
		/// </summary>
		public void SendWindowChange(int columns, int lines, int pixelWidth, int pixelHeight)
		{
			_Columns = Math.Max(columns, 1);
			_Lines = Math.Max(lines, 1);
			_Shell?.ChangeWindowSize((uint)_Columns, (uint)_Lines, (uint)pixelWidth, (uint)pixelHeight);
		}

		ShellStream OpenShell()
		{
			lock (this)
			{
				if (_Shell == null)
				{
					var modes = new Dictionary<TerminalModes, uint>();
					if (_Mode == TerminalMode.CharacterAtTime)
					{
						modes[TerminalModes.ICANON] = 0;
						modes[TerminalModes.ECHO] = 1;
					}
					_Shell = _Session.Connection.CreateShellStream(_TerminalType, _Columns, _Lines, modes);
					if (_InitialCommand != null)
						_Shell.WriteLine(_InitialCommand);
				}
				return _Shell;
			}
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_Shell?.Dispose();
			_Command?.Dispose();
		}

		/// <summary>
		/// Passes the data on and adds it to the session's traffic counters.
		/// </summary>
		class CountingStream : Stream
		{
			readonly Stream _Inner;
			readonly SSHSession _Session;
			readonly bool _Outgoing;

			public CountingStream(Stream inner, SSHSession session, bool outgoing)
			{
				_Inner = inner;
				_Session = session;
				_Outgoing = outgoing;
			}

			public override bool CanRead => _Inner.CanRead;
			public override bool CanSeek => false;
			public override bool CanWrite => _Inner.CanWrite;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override void Flush() => _Inner.Flush();
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();

			public override int Read(byte[] buffer, int offset, int count)
			{
				int done = _Inner.Read(buffer, offset, count);
				if (done > 0)
					_Session.CountReceived(done);
				return done;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				_Inner.Write(buffer, offset, count);
				_Inner.Flush();
				_Session.CountSent(count);
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && !_Outgoing)
					_Inner.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
