using System.Collections.Generic;

namespace Dravidor.ProjectSystems.CodeModel.Reconstructed
{
	public partial class CodeModelEntry
	{
		/// <summary>
		/// The include directories of a compiler command line: -I and -isystem, with the directory
		/// joined to the option or as the next argument. With keepOtherFlags the other arguments
		/// go into the entry's Arguments (through the entry's filter, as AddArguments takes them);
		/// response files are expected to be read already.
		/// </summary>
		public ParsedCommandLine ParseCommandLine(IEnumerable<string> commandLine, bool keepOtherFlags)
		{
			var result = new ParsedCommandLine();
			var others = new List<string>();
			string pendingOption = null;
			foreach (var arg in commandLine ?? new string[0])
			{
				if (pendingOption != null)
				{
					result.Items.Add(new FlagItem { Kind = pendingOption == "-I" ? FlagKind.IncludeDirectory : FlagKind.SystemIncludeDirectory, Value = arg });
					pendingOption = null;
				}
				else if (arg == "-I" || arg == "-isystem")
					pendingOption = arg;
				else if (arg.StartsWith("-isystem"))
					result.Items.Add(new FlagItem { Kind = FlagKind.SystemIncludeDirectory, Value = arg.Substring(8) });
				else if (arg.StartsWith("-I"))
					result.Items.Add(new FlagItem { Kind = FlagKind.IncludeDirectory, Value = arg.Substring(2) });
				else
					others.Add(arg);
			}

			if (keepOtherFlags)
				AddArguments(others, System.IO.File.ReadAllText);
			return result;
		}

		/// <summary>
		/// The include directories that ParseCommandLine found, in their order.
		/// </summary>
		public class ParsedCommandLine
		{
			public readonly List<FlagItem> Items = new List<FlagItem>();
		}
	}
}
