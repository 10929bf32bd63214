/*
 * Turns a command-line action into a launch request and writes it to a binary file. The
 * constructor fills in the executable, argument list, working directory, environment and flag
 * bits. SaveToFile then writes a header of integers followed by every string as NUL-terminated
 * UTF-8, so all fields must be set before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

internal class ProcessLaunching
{
	public class LaunchRequest
	{
		public string Executable;
		public string[] Arguments;
		public string WorkingDirectory;
		public List<string> Environment;
		public ConsoleSize2 ConsoleSize;
		public int Flags;

		private const int FlagConsole = 1;
		private const int FlagSecondary = 2;
		private const int FlagWslHangWorkaround = 4;

		public LaunchRequest(CommandLineAction action, CommandFlags flags, int? display)
		{
			Executable = action.Command;
			// When Command is null, the whole argument string is split and its first token becomes
			// the executable. Otherwise Command is prepended to the split tokens. Either way the
			// executable is also the first element of Arguments whenever Arguments is not empty.
			string trimmedArguments = action.Arguments?.Trim() ?? "";
			if (Executable == null)
			{
				Arguments = KeyValueSplitter.SplitArguments(action.Arguments?.Trim() ?? "").Select(KeyValueSplitter.UnescapeArgument).ToArray();
				Executable = Arguments.FirstOrDefault();
			}
			else if (trimmedArguments == "")
				Arguments = new[] { action.Command };
			else
				Arguments = new[] { action.Command }.Concat(KeyValueSplitter.SplitArguments(action.Arguments?.Trim() ?? "").Select(KeyValueSplitter.UnescapeArgument)).ToArray();

			WorkingDirectory = action.WorkingDirectory ?? "/";
			Environment = action.Environment?.Records?.Select(r => r.ToString()).ToList() ?? new List<string>();

			if (display.HasValue)
			{
				// An existing DISPLAY= entry is kept; otherwise a display of 0 adds "DISPLAY=:0".
				if (Environment.FirstOrDefault(v => v.StartsWith("DISPLAY=")) == null)
					Environment.Add("DISPLAY=:" + display.ToString());
			}

			// Bits 1 and 2 of the incoming flags are copied as they are, and a console request
			// also gets a default 80x25 size.
			if (((int)flags & FlagConsole) != 0)
			{
				ConsoleSize = new ConsoleSize2 { Columns = 80, Rows = 25 };
				Flags |= FlagConsole;
			}

			if (((int)flags & FlagSecondary) != 0)
				Flags |= FlagSecondary;

			if (AppHost.ActionRunner.Settings.Common.Tools.EnableWSLHangWorkaround)
				Flags |= FlagWslHangWorkaround;
		}

		private void WriteBytes(FileStream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}

		public void SaveToFile(string path)
		{
			using (var stream = File.Create(path))
			{
				WriteBytes(stream, BitConverter.GetBytes(1));
				WriteBytes(stream, BitConverter.GetBytes(Flags));
				// With no console size, one 4-byte zero is written; with one, two 2-byte shorts
				// are written. Both cases take 4 bytes, so the two counts that follow stay at the
				// same offset.
				if (ConsoleSize == null)
					WriteBytes(stream, BitConverter.GetBytes(0));
				else
				{
					WriteBytes(stream, BitConverter.GetBytes(ConsoleSize.Columns));
					WriteBytes(stream, BitConverter.GetBytes(ConsoleSize.Rows));
				}

				WriteBytes(stream, BitConverter.GetBytes(Arguments.Length));
				WriteBytes(stream, BitConverter.GetBytes(Environment.Count));

				// Executable and WorkingDirectory come first, then the counted arguments and
				// environment entries; a null string is written as a lone NUL terminator.
				foreach (var str in new[] { Executable, WorkingDirectory }.Concat(Arguments).Concat(Environment))
					WriteBytes(stream, Encoding.UTF8.GetBytes(str + "\0"));
			}
		}

		public class ConsoleSize2
		{
			public short Columns;
			public short Rows;
		}
	}
}
