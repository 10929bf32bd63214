using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads the code blocks out of a model's reply, in the form in which ContextBuilder quotes
/// snippets to the model: a "#FILE: {...}" header (the file's name, and whether all its lines or
/// only the relevant ones are shown) or a "#FILE_EXCERPT: {...}" header, then the lines between
/// a "```" fence with the language after it and a closing "```". The file names are matched to
/// the names under which the snippets were sent.
/// </summary>
public static class SnippetParser
{
	const string FileHeader = "#FILE:";
	const string ExcerptHeader = "#FILE_EXCERPT:";
	const string Fence = "```";

	/// <summary>
	/// The blocks of the reply in their order. A header applies to the block that follows it
	/// with only blank lines between; a block without one belongs to the snippet that was sent
	/// when only one was, and is Unassigned otherwise.
	/// </summary>
	public static IEnumerable<SnippetParseResult> Parse(IEnumerable<string> lines, IEnumerable<string> knownKeys)
	{
		var keys = knownKeys?.Where(k => !string.IsNullOrEmpty(k)).Distinct().ToArray() ?? new string[0];

		string headerName = null;
		bool headerIsExcerpt = false;
		string blockName = null, blockLanguage = null;
		bool blockIsExcerpt = false;
		List<string> blockLines = null;

		foreach (var rawLine in lines ?? new string[0])
		{
			var line = rawLine ?? "";
			var trimmed = line.Trim();

			if (blockLines != null)
			{
				if (trimmed == Fence)
				{
					var name = blockName ?? (keys.Length == 1 ? keys[0] : null);
					if (name == null)
						yield return new SnippetParseResult.Unassigned(blockLanguage, blockLines.ToArray());
					else
						yield return new SnippetParseResult.Parsed(name, blockLanguage, blockLines.ToArray(), blockIsExcerpt);
					blockLines = null;
				}
				else
					blockLines.Add(line);
				continue;
			}

			if (trimmed.StartsWith(Fence))
			{
				blockLines = new List<string>();
				blockLanguage = trimmed.Substring(Fence.Length).Trim();
				blockName = headerName;
				blockIsExcerpt = headerIsExcerpt;
				headerName = null;
				headerIsExcerpt = false;
			}
			else if (trimmed.StartsWith(ExcerptHeader))
			{
				headerName = ResolveName(ReadHeader(trimmed.Substring(ExcerptHeader.Length))?.TryGetString("fileName"), keys);
				headerIsExcerpt = true;
			}
			else if (trimmed.StartsWith(FileHeader))
			{
				var header = ReadHeader(trimmed.Substring(FileHeader.Length));
				headerName = ResolveName(header?.TryGetString("name"), keys);
				headerIsExcerpt = header?.TryGetString("showing") == "relevantLines";
			}
			else if (trimmed != "")
			{
				// Text between a header and the block takes the header away from it.
				headerName = null;
				headerIsExcerpt = false;
			}
		}

		if (blockLines != null)
			yield return new SnippetParseResult.Unterminated(blockName, blockLanguage, blockLines.ToArray());
	}

	static ZalmeZa.FileFormats.JSONObject.Dictionary ReadHeader(string json)
	{
		try
		{
			return JsonReader.ParseDocument(json.Trim()) as ZalmeZa.FileFormats.JSONObject.Dictionary;
		}
		catch
		{
			// A header that is no JSON object names no file.
			return null;
		}
	}

	/// <summary>
	/// The sent name that the reply's name stands for: the same name, else the same one in other
	/// case, else the only sent one with the same file name; a name matching none is kept as it is
	/// (a file that the model made).
	/// </summary>
	static string ResolveName(string name, string[] keys)
	{
		if (string.IsNullOrEmpty(name))
			return null;
		if (keys.Contains(name))
			return name;

		var sameIgnoringCase = keys.Where(k => StringComparer.OrdinalIgnoreCase.Equals(k, name)).ToArray();
		if (sameIgnoringCase.Length == 1)
			return sameIgnoringCase[0];

		var fileName = SafeFileName(name);
		var sameFileName = keys.Where(k => StringComparer.OrdinalIgnoreCase.Equals(SafeFileName(k), fileName)).ToArray();
		if (sameFileName.Length == 1)
			return sameFileName[0];
		return name;
	}

	static string SafeFileName(string path)
	{
		int i = path.LastIndexOfAny(new[] { '/', '\\' });
		return i < 0 ? path : path.Substring(i + 1);
	}
}
