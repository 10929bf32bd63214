/*
 * Builds command-line completions by listing the request directory and, when SearchInPATH is set,
 * each PATH directory. PATH and PATHEXT from this process form the base set, which is merged with
 * the request's environment. Request flags limit the results to directories or executables, strip
 * executable extensions and decide whether listing errors are reported. Results are deduplicated
 * by their shown text and then sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Completions of a command line on this machine: the entries of the request directory and,
	/// for the first word, the programs in the directories on PATH (with the terminal's environment
	/// set applied). Names compare ignoring case and a backslash separates directories.
	/// </summary>
	public class LocalTerminalLookup : ISmartTerminalLookup
	{
		public bool IsCaseSensitive => false;

		public bool SupportsEscapedSlashes => false;

		public SmartTerminalSuggestion[] RunLookup(TerminalLookupRequest request)
		{
			// When this process has no PATHEXT, ".COM;.EXE;.BAT;.CMD" serves as the base; a
			// missing PATH becomes empty.
			var environment = ModifiedEnvirionment.Merge(new ModifiedEnvirionment(new[]
			{
				"PATH", Environment.GetEnvironmentVariable("PATH") ?? "",
				"PATHEXT", Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD",
			}), request.Environment, true);
			// A variable absent from the merged set reads as empty, so an unset PATH adds no
			// directories.
			string GetVariable(string name) => environment.Records.FirstOrDefault(r => string.Equals(r.VariableName, name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";

			var executableExtensions = new HashSet<string>(GetVariable("PATHEXT").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
			bool executablesOnly = (request.Flags & TerminalLookupFlags.ExecutableOnly) != 0;
			bool directoriesOnly = (request.Flags & TerminalLookupFlags.DirectoriesOnly) != 0;
			bool stripExtensions = (request.Flags & TerminalLookupFlags.StripExecutableExtensionsOnWindows) != 0;
			// Listing errors are swallowed unless ReportErrors is set.
			bool ignoreErrors = (request.Flags & TerminalLookupFlags.ReportErrors) == 0;

			// The request directory comes first, so its entries win over same-named programs on PATH.
			var directories = new List<KeyValuePair<string, bool>> { new KeyValuePair<string, bool>(request.Directory.FullPath, false) };
			if ((request.Flags & TerminalLookupFlags.SearchInPATH) != 0)
			{
				foreach (var entry in GetVariable("PATH").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					directories.Add(new KeyValuePair<string, bool>(entry.Trim('"'), true));
			}

			var suggestions = new List<SmartTerminalSuggestion>();
			var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Distinct compares path and flag together, case-sensitively, so "C:\X" and "c:\x" are
			// both listed; the repeated names are dropped later by seenNames.
			foreach (var directory in directories.Distinct())
			{
				try
				{
					foreach (var path in Directory.EnumerateFileSystemEntries(directory.Key))
					{
						// Checked for each entry; the catch filter excludes this exception, so
						// cancellation always propagates.
						if (request.Cancellation?.CancelRequested == true)
							throw new OperationCanceledException();

						string name = Path.GetFileName(path);
						string text = name;
						SmartTerminalSuggestionKind kind;
						if (Directory.Exists(path))
						{
							// Subdirectories of PATH entries are no programs.
							if (directory.Value)
								continue;
							kind = SmartTerminalSuggestionKind.Directory;
						}
						else
						{
							if (directoriesOnly)
								continue;
							// GetExtension keeps the dot, so "gcc.EXE" yields ".EXE" and matches
							// ".exe" ignoring case; a name without an extension yields "", which
							// is never in the set.
							bool isExecutable = executableExtensions.Contains(Path.GetExtension(name));
							if (executablesOnly && !isExecutable)
								continue;
							kind = isExecutable ? SmartTerminalSuggestionKind.Command : SmartTerminalSuggestionKind.File;
							if (isExecutable && stripExtensions)
								text = Path.GetFileNameWithoutExtension(name);
						}

						// Keyed on the shown text, so with stripping, "make.exe" and "make.bat"
						// produce only the first one enumerated.
						if (seenNames.Add(text))
							suggestions.Add(new SmartTerminalSuggestion(text, kind, name));
					}
				}
				catch (Exception ex) when (ignoreErrors && !(ex is OperationCanceledException))
				{
				}
			}

			suggestions.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Text, right.Text));
			return suggestions.ToArray();
		}
	}
}
