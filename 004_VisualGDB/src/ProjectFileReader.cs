using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.FileFormats;

/// <summary>
/// The results file of the GCC command dumper: the compiler and linker invocations of a build that
/// ran with the dumper in place of the compiler, as a JSON array with one object per invocation in
/// the form of a compilation database: the directory it ran in and its arguments ("arguments", or
/// the whole command line as "command"). Response files (@file) are read in place of their
/// arguments, relative to the invocation's directory.
/// </summary>
internal class ProjectFileReader
{
	public class Invocation
	{
		public string Directory;
		public string[] Arguments;
	}

	public readonly Invocation[] Invocations;

	public ProjectFileReader(string dumpFile)
	{
		string text = File.ReadAllText(dumpFile);
		var records = string.IsNullOrWhiteSpace(text) ? null : JsonReader.ParseDocument(text) as JSONObject.List;
		var result = new List<Invocation>();
		foreach (var record in (records?.Contents ?? new JSONObject[0]).OfType<JSONObject.Dictionary>())
		{
			string directory = record.TryGetString("directory") ?? Path.GetDirectoryName(dumpFile);
			IEnumerable<string> arguments = (record.TryLookupValue("arguments") as JSONObject.List)?.Contents?.OfType<JSONObject.String>().Select(s => s.Value)
				?? KeyValueSplitter.SplitArguments(record.TryGetString("command") ?? "");
			var expanded = new List<string>();
			Expand(arguments, directory, expanded, 0);
			if (expanded.Count > 0)
				result.Add(new Invocation { Directory = directory, Arguments = expanded.ToArray() });
		}
		Invocations = result.ToArray();
	}

	static void Expand(IEnumerable<string> arguments, string directory, List<string> result, int depth)
	{
		foreach (var arg in arguments)
		{
			if (arg.Length > 1 && arg[0] == '@' && depth < 8)
			{
				string file = Path.Combine(directory, arg.Substring(1));
				if (File.Exists(file))
				{
					Expand(KeyValueSplitter.SplitArguments(File.ReadAllText(file)), directory, result, depth + 1);
					continue;
				}
			}
			result.Add(arg);
		}
	}
}
