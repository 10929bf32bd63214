/*
 * Collects text lines and joins them with newlines; AddSnippet appends a document as a fenced code
 * block, with a header line naming the file when one is set. Nothing removes lines, so each call
 * adds to the earlier output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class ContextBuilder
{
	public bool IsEmpty
	{
		get
		{
			return this.lines.Count == 0;
		}
	}

	public void AddLines(string text)
	{
		// Splits only on '\n', so "a\r\nb" gives "a\r" and "b".
		this.lines.AddRange(text.Split(new char[]{'\n'}));
	}

	public void AddLine(string line)
	{
		this.lines.Add(line);
	}

	public void AddSnippet(Document document, EditMode mode)
	{
		if(!string.IsNullOrEmpty(document.FileName))
		{
			// Keeps a blank line before the header; on an empty list LastOrDefault returns null,
			// which is not "", so a blank line is still added.
			if(System.Linq.Enumerable.LastOrDefault<string>(this.lines) != "")
			{
				this.lines.Add("");
			}
			// Excerpt header only when a range exists; otherwise the header says whether all or
			// only relevant lines follow.
			if(mode == EditMode.Excerpt && document.RelevantRange != null)
			{
				MessageBuilder excerptHeader = new MessageBuilder();
				using(MessageBuilder.MessageScope scope = excerptHeader.BeginScope())
				{
					scope.AddAttribute("fileName", document.FileName);
				}
				this.lines.Add("#FILE_EXCERPT: " + excerptHeader.GetText());
			}
			else
			{
				MessageBuilder fileHeader = new MessageBuilder();
				using(MessageBuilder.MessageScope scope = fileHeader.BeginScope())
				{
					scope.AddAttribute("name", document.FileName);
					if(document.RelevantRange == null)
					{
						scope.AddAttribute("showing", "allLines");
					}
					else
					{
						scope.AddAttribute("showing", "relevantLines");
					}
				}
				this.lines.Add("#FILE: " + fileHeader.GetText());
			}
		}
		this.lines.Add("```" + document.Language);
		foreach(string line in document.Lines.EnsureNotNull<string>())
		{
			this.lines.Add(line);
		}
		this.lines.Add("```");
		// This blank line lets the next snippet skip adding its own separator.
		this.lines.Add("");
	}

	public string GetText()
	{
		return string.Join("\n", this.lines.ToArray());
	}

	private List<string> lines = new List<string>();
}
