using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

//Helper class that allows parsing and locating injection points for function prototypes in existing files, 
//for example to inject Arduino function prototypes in plain .ino files.
static class PrototypeInjectionLocator
{
	public class InjectionPoint
	{
		public string FileName;
		public int ByteOffset;			//Offset where to inject the prototypes
		public string Content;
	}

	/// <summary>
	/// Returns the offset of the first top-level block statement, or else the first code line,
	/// converted to a byte offset. Returns null when no such place exists or when parsing throws.
	/// </summary>
	public static InjectionPoint FindInjectionPoint(string fileName, CodeSenseBackend.SourceText sourceFile, string textToInject, ContextLogger.ILogContext tracker)
	{
		try
		{
			using (tracker.TimeOperation("Locating injection point for Arduino function prototypes...", new object[0]))
			{
				var fp = new Tokenizer(null, false);
				var strings = fp.TokenizeLines(sourceFile.Text, null, 0, int.MaxValue);
				using (var constructed = new StatementParser(fp.FilterTokens(strings, true, true), true, CppEngine.Statements.StatementFormattingSettings.Default, null, -1, -1))
				{
					while (true)
					{
						Statement qs = constructed.GetNextElement();
						if (qs == null)
							break;
						BlockStatement qblock = qs as BlockStatement;
						if (qblock == null)
							continue;
						Tokenizer.DocumentLine docLine = qblock.GetFirstToken().Line as Tokenizer.DocumentLine;
						if (docLine == null)
							continue;
						// The line comes from the block's first token and the column from the
						// statement's first token, so both must refer to the same statement.
						int globalOffset = docLine.GlobalStartOffset + qs.GetFirstToken().Token.Start;

						// Tokens carry character offsets, but callers receive a byte offset, so a
						// multi-byte character before this point makes the two values differ.
						int injectionPoint = sourceFile.ToByteOffset(globalOffset);
						tracker.Info2(string.Format("Injecting function prototypes in {0} at byte offset {1} (global char offset {2}, line #{3})...", fileName, injectionPoint, globalOffset, docLine.Line + 1));
						return new InjectionPoint() { FileName = fileName, ByteOffset = injectionPoint, Content = textToInject };
					}
				}
				// Fallback when no block statement is found: the first line whose first
				// non-whitespace token is not a preprocessor line, a comment or a None token.
				foreach (var s in strings)
				{
					var tok = s.Value.FirstOrDefault((tk) => tk.Kind != KeywordKind.Whitespace);
					if (tok.Kind == KeywordKind.None || tok.Kind == KeywordKind.Preprocessor || tok.Kind == KeywordKind.Comment)
						continue;
					Tokenizer.DocumentLine lineNum = s.Key as Tokenizer.DocumentLine;
					// A line that is not a document line ends the search instead of being skipped.
					if (lineNum == null)
						break;
					int globalOffset = lineNum.GlobalStartOffset + tok.Start;

					int injectionPoint = sourceFile.ToByteOffset(globalOffset);
					tracker.Info2(string.Format("Injecting function prototypes at fallback location in {0} at byte offset {1} (global char offset {2}, line #{3})...", fileName, injectionPoint, globalOffset, lineNum.Line + 1));
					return new InjectionPoint() { FileName = fileName, ByteOffset = injectionPoint, Content = textToInject };
				}
				tracker.Info2("Could not locate any functions in " + fileName);
				return null;
			}
		}
		catch (Exception ex)
		{
			tracker.ReportException(ex, "while trying to determine injection point for Arduino function prototypes");
			return null;
		}
	}
}
