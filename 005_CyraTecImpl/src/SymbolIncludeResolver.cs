/*
 * Offers fixes for an unresolved C++ symbol reported by a diagnostic. TryCreate takes the symbol
 * name from the diagnostic and builds a resolver. Reading Parent once queries the engine's symbol
 * cache and the language service, then turns the results into include actions and custom actions.
 * Matches instead hands a DeclarationSearch to the session; that search scans the include
 * directories on its own thread, records the symbols it finds in the cache through an update
 * scope, and reports its headers through property-change notifications. A chosen include is
 * inserted after the leading block of '#' lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;
using VisualGDB;
using ITopSourceBarModel = CppProjectEngine.Interfaces.ITopSourceBarModel;
using DeclarationSearchState = CppProjectEngine.Interfaces.DeclarationSearchState;
using IDeclarationSearchBarModel = CppProjectEngine.Interfaces.IDeclarationSearchBarModel;
using Dravidor.GUI.WPF.Basics;

class SymbolIncludeResolver : INode
	{
		private readonly CppFileSession m_Session;
		private readonly string m_Declaration;
		private readonly ITextBuffer m_TextLines;
		/// <summary>
		/// Set in a finally block after the first read of Parent, even when that read throws, so
		/// the cache and language-service queries run at most once and m_Suggestion is reused
		/// afterwards.
		/// </summary>
		private bool m_Checked;
		private INode m_Suggestion;

		/// <summary>
		/// Every caller passes a header file path as dir. The first search directory for which
		/// IncludePathHelper.k returns true is cut off its front and leading slashes are trimmed:
		/// "/usr/include/sys/types.h" under "/usr/include" gives "sys/types.h". Callers that pass
		/// null as relativeName drop results whose RelativePath stays null.
		/// </summary>
		private static PossibleIncludedFile MakeRelativeIncludeFile(string dir, string[] includeSearchDirectories, string relativeName)
		{
			foreach (var d in includeSearchDirectories)
				if (IncludePathHelper.k(dir, d))
					return new PossibleIncludedFile(dir, dir.Substring(d.Length).TrimStart('/', '\\'));
			//Something's wrong here as we're trying to include a file that's from outside the standard include directory
			return new PossibleIncludedFile(dir, relativeName);
		}
		public SymbolIncludeResolver(CppFileSession session, ITextBuffer lines, string declaration)
		{
			m_Session = session;
			m_Declaration = declaration;
			m_TextLines = lines;
		}

		public INode Parent
		{
			get
			{
				if (!m_Checked)
				{
					try
					{
						var includeSearchDirectories = m_Session.GetIncludeSearchPaths();
						if (includeSearchDirectories.IsNullOrEmpty())
							throw new Exception("Failed to determine include search path for " + m_Session.FilePath);

						// The ?. turns a missing cache into null, which the IsNullOrEmpty check
						// below treats as having no containers.
						var containers = m_Session.Engine.l1?.LookupContainersProvidingSymbol(m_Declaration);
						var subActions = new List<IDepthNode>();
						var suggestions = new List<PossibleIncludedFile>();
						if (!containers.IsNullOrEmpty())
							foreach (var c in containers)
							{
								var f = MakeRelativeIncludeFile(c.Path.Replace('\\', '/'), includeSearchDirectories, null);
								if(f.RelativePath != null)
									suggestions.Add(f);
							}

						// Failures from the language service are swallowed so that suggestions
						// already gathered from the symbol cache still produce actions.
						try
						{
							using (var ps = m_Session.LanguageService.x1.k2(m_Session.Engine.q2))
								foreach (var f in ps?.LookupFixesForMissingSymbol(m_Declaration) ?? new MissingSymbolFix[0])
								{
									// Include fixes carry only a relative path, so their full path
									// is null. Custom fixes become their own actions and bypass
									// the header filtering below.
									var inc = f as MissingSymbolFix.Include;
									if (inc != null)
										suggestions.Add(new PossibleIncludedFile(null, inc.RelativePath));
									else if(f is MissingSymbolFix.Custom c)
										subActions.Add(new CustomFixAction(c));
								}
						}
						catch
						{
						}

						RemoveInappropriateHeaders(suggestions);

						// Suggestions that share an include argument collapse to the first one, so
						// a header found both in the cache and by the language service is offered
						// only once.
						foreach (var _includeFile in suggestions.Distinct(new IncludeArgumentComparer()).ToList())
							subActions.Add(new IncludeAction(m_TextLines, _includeFile));

						// With no actions m_Suggestion stays null. A single action is returned
						// directly, and several are wrapped in one group titled with the symbol.
						if (subActions.Count > 0)
						{
							if (subActions.Count == 1)
								m_Suggestion = subActions[0];
							else
								m_Suggestion = new ResolutionGroup(-1000, "Resolve '" + m_Declaration + "'", subActions.ToArray());
						}
					}
					catch (Exception ex)
					{
						m_Session.LanguageService.LogException(ex, "while trying to query known symbol cache");
					}
					finally
					{
						m_Checked = true;
					}
				}
				return m_Suggestion;
			}
		}

		public INode[] Children => null;

		/// <summary>
		/// Returns null unless the flags say IsConstructorFlag. The name comes either from the
		/// message text or from the source line at the error position.
		/// </summary>
		public static INode TryCreate(SourceSpanInfo error, CppFileSession session, ITextBuffer lines, string[] textLines)
		{
			var flags = new NodeFlags(error);
			if (!flags.IsConstructorFlag)
				return null;

			string identifier;
			// Takes the text between the first two single quotes and keeps its last
			// space-separated word: "unknown type name 'struct foo'" yields "foo". A message with
			// fewer than two quotes gives no resolver.
			if (flags.IsStaticFlag)
			{
				int firstQuote = error.text.IndexOf('\'');
				if (firstQuote == -1)
					return null;

				int secondQuote = error.text.IndexOf('\'', firstQuote + 1);
				if (secondQuote == -1)
					return null;

				identifier = error.text.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
				int lastSpace = identifier.LastIndexOf(' ');
				if (lastSpace != -1)
					identifier = identifier.Substring(lastSpace + 1);
			}
			else
			{
				var errorLine = textLines?.TryGet(error.span.iStartLine);
				// Rejects a missing line and a start column outside it before any indexing.
				if (errorLine == null || error.span.iStartIndex < 0 || error.span.iStartIndex >= errorLine.Length)
					return null;

				// Extends the span while CharClassifier.e accepts each character. If the first
				// character is rejected, the identifier is empty.
				int end = error.span.iStartIndex;
				while (end < errorLine.Length && CharClassifier.e(errorLine[end]))
					end++;

				identifier = errorLine.Substring(error.span.iStartIndex, end - error.span.iStartIndex);
			}
			return new SymbolIncludeResolver(session, lines, identifier);
		}

		/// <summary>
		/// Needs include search paths and throws without them. Starting the search is the whole
		/// effect, and it always reports false.
		/// </summary>
		public bool Matches(ClangSourceAnalyzer analyzer)
		{
			var includeSearchDirectories = m_Session.GetIncludeSearchPaths();
			if (includeSearchDirectories.IsNullOrEmpty())
				throw new Exception("Failed to determine include search path for " + m_Session.FilePath);	

			m_Session.t3(new DeclarationSearch(m_Session, m_TextLines, m_Declaration, includeSearchDirectories));
			return false;
		}

		public override string ToString()
		{
			return "Search common headers for '" + m_Declaration + "'";
		}

		/// <summary>
		/// Wraps a language-service custom fix. Its Depth of -2000 differs from the -1000 used by
		/// include actions and groups, and Matches runs the fix and reports true.
		/// </summary>
		private class CustomFixAction : IDepthNode, INode
		{
			MissingSymbolFix.Custom m_Fix;
			public CustomFixAction(MissingSymbolFix.Custom fix) { m_Fix = fix; }
			public INode Parent => null;
			public INode[] Children => null;
			public int Depth => -2000;
			public bool Matches(ClangSourceAnalyzer analyzer) { m_Fix.FixAction(); return true; }
			public override string ToString() => m_Fix.Text;
		}

		static void AppendIncludeFile(ITextBuffer textView, GalleRio.CppEngine.PossibleIncludedFile includeFile)
		{
			var lines = textView.GetTextLines();
			int lineCount = textView.GetLineCount();
			int firstContentLine = -1;
			for (int i = 0; i < lineCount; i++)
			{
				var l = textView.GetLine(i).Trim();
				if (l == "")
					continue;
				if (!l.StartsWith("#"))
					break;
				firstContentLine = i;
			}
			int line = firstContentLine + 1;
			int length;
			if (line < lineCount)
				ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out length));

			// The single "#include" line and the computed line number are passed to SpanFactory.f.
			SpanFactory.f(lines, line, new[] { "#include " + includeFile.IncludeArgument }, 0, null);
		}

		/// <summary>
		/// Splits the setting on ';' and gives each entry exactly one trailing '/'. An empty or
		/// missing setting yields the single prefix "/".
		/// </summary>
		static string[] CommonSubdirectories => (BackgroundTaskQueue.h.m_2().Common.IntelliSense.RedundantHeaderSearchSubdirectories ?? "").Split(';').ArraySelect(d => d.TrimEnd('/') + "/");

		/// <summary>
		/// Filtering happens only when there are at least two suggestions, and it is abandoned if
		/// it would leave none. For "sys/a.h" and "foo.h" with common prefix "sys/", only "foo.h"
		/// remains. If every suggestion is common, the list is unchanged.
		/// </summary>
		private static void RemoveInappropriateHeaders(List<PossibleIncludedFile> suggestions)
		{
			if (suggestions.Count > 1)
			{
				var cs = CommonSubdirectories;
				var filtered = suggestions.Where(s => !IsCommonHeader(s.RelativePath, cs)).ToArray();
				if (filtered.Length != 0)
				{
					suggestions.Clear();
					suggestions.AddRange(filtered);
				}
			}
		}

		static bool IsCommonHeader(string path, string[] commonSubdirs)
		{
			foreach (var d in commonSubdirs)
				if (path.StartsWith(d))
					return true;

			return false;
		}

		/// <summary>
		/// Inserts its header when Matches is called and reports true. ToString shows the exact
		/// line that will be written.
		/// </summary>
		private class IncludeAction : IDepthNode, INode
		{
			public INode Parent => null;
			public INode[] Children => null;
			public int Depth => -1000;
			ITextBuffer m_TextView;
			PossibleIncludedFile m_File;
			public IncludeAction(ITextBuffer textView, PossibleIncludedFile file)
			{
				m_TextView = textView;
				m_File = file;
			}

			public bool Matches(ClangSourceAnalyzer analyzer)
			{
				AppendIncludeFile(m_TextView, m_File);
				return true;
			}

			public override string ToString()
			{
				return "#include " + m_File.IncludeArgument;
			}
		}

		/// <summary>
		/// Groups several actions under one title. Its Matches reports false, and its Children
		/// expose the actions.
		/// </summary>
		private class ResolutionGroup : IDepthNode, INode
		{
			private readonly INode defaultSuggestion;
			private readonly INode[] subActions;
			private readonly int sortOrder;
			private string text;

			public ResolutionGroup(int sortOrder, string name, INode[] subActions)
			{
				this.sortOrder = sortOrder;
				this.subActions = subActions;
				this.text = name;
			}

			public override string ToString()
			{
				return text;
			}

			public INode Parent => defaultSuggestion;
			public INode[] Children => subActions;

			public int Depth => sortOrder;

			public bool Matches(ClangSourceAnalyzer analyzer)
			{
				return false;
			}
		}

		/// <summary>
		/// Each search starts its worker thread in the constructor. The search exposes progress,
		/// state and results through properties whose setters raise change notifications.
		/// </summary>
		private class DeclarationSearch : NotifyPropertyChangedImpl, IDeclarationSearchBarModel, ITopSourceBarModel, IDisposable
		{
			string m_Name;
			string[] m_SearchDirectories;
			double m_Progress;
			string m_StatusText = "Preparing...";
			DeclarationSearchState m_State;
			CppFileSession m_Session;
			ITextBuffer m_TextLines;
			PossibleIncludedFile[] m_Suggestions;
			bool m_IsRelevant = true;
			bool m_Cancel;

			public DeclarationSearch(CppFileSession session, ITextBuffer textView, string name, string[] searchDirectories)
			{
				m_Name = name;
				// Sorted order puts a directory right before the ones nested in it, and `i--+1`
				// removes the next entry and then re-checks the same retained directory. Example:
				// "/a", "/a/b", "/a/c", "/d" reduces to "/a", "/d", so nested trees are not
				// scanned twice.
				var commonDir = searchDirectories.OrderBy(d => d).ToList();
				for (int i = 0; i < commonDir.Count - 1; i++)
					if (commonDir[i + 1].StartsWith(commonDir[i] + "/") || commonDir[i + 1].StartsWith(commonDir[i] + "\\"))
						commonDir.RemoveAt(i--+1);

				m_Session = session;
				m_TextLines = textView;
				m_SearchDirectories = commonDir.ToArray();
				new Thread(ResolveThreadProc).Start();
			}

			public string StatusText
			{
				get => m_StatusText;
				// This setter and the other setters are called from the worker thread, so the
				// change notifications are raised there.
				set
				{
					m_StatusText = value;
					OnPropertyChanged(nameof(StatusText));
				}
			}

			public double SearchProgress
			{
				get => m_Progress;
				set
				{
					m_Progress = value;
					OnPropertyChanged(nameof(SearchProgress));
				}
			}

			public DeclarationSearchState State
			{
				get => m_State;
				set
				{
					m_State = value;
					OnPropertyChanged(nameof(State));
				}
			}

			public bool IsRelevant
			{
				get => m_IsRelevant;
				set
				{
					m_IsRelevant = value;
					OnPropertyChanged(nameof(IsRelevant));
				}
			}

			public PossibleIncludedFile[] Suggestions
			{
				get => m_Suggestions;
				private set
				{
					m_Suggestions = value;
					OnPropertyChanged(nameof(Suggestions));
				}
			}

			public string MissingSymbolName => m_Name;

			/// <summary>
			/// Only sets a flag. The worker checks it in its loops and throws
			/// OperationCanceledException, which the outer catch logs before it reports NotFound.
			/// </summary>
			public void Cancel() { m_Cancel = true; IsRelevant = false; }
			public void Dispose() { Cancel();}
			public void DoPeriodicUpdates()
			{
			}

			/// <summary>
			/// Size and a timestamp, in seconds after TimeUtils.a, are filled in only when q4 is
			/// null and the file exists. Otherwise, or on any exception, only Path is set.
			/// Comparing against the cached entry therefore works only when both carry the same
			/// fields.
			/// </summary>
			private SymbolContainerInfo GetContainerInfoFromFile(string file)
			{
				try
				{
					if (m_Session.Engine.q4 == null && File.Exists(file))
					{
						var fi = new FileInfo(file);
						var age = fi.LastWriteTime - TimeUtils.a;
						return new SymbolContainerInfo { Path = file, Size= fi.Length, Timestamp = (int)age.TotalSeconds };
					}
				}
				catch
				{
				}
				return new SymbolContainerInfo { Path = file };
			}

			private void ResolveThreadProc()
			{
				try
				{
					var result = new List<PossibleIncludedFile>();
					State = DeclarationSearchState.Searching;
					var extensions = 
						(BackgroundTaskQueue.h.m_2().Common.IntelliSense.HeaderExtensionsForSymbolSearch ?? "").Split(';').ToHashSet(StringComparer.InvariantCultureIgnoreCase);
					// An empty entry, from an empty setting or a trailing ';', adds "." because
					// extensionless files are mapped to "." below. ".h;" then accepts "vector" as
					// well as "foo.H", since the set ignores case.
					if (extensions.Contains(""))
						extensions.Add(".");
					var namespacesToSearch = (BackgroundTaskQueue.h.m_2().Common.IntelliSense.NamespacesForSymbolSearch ?? "").Split(';');
					foreach (var dir in m_SearchDirectories)
					{
						StatusText = "Scanning " + dir + "...";
						SearchProgress = -1;

						string[] relativeFiles;
						// With q4 its result list is accepted as is. Without it, every file under
						// the directory is listed recursively and must pass the text check below.
						if (m_Session.Engine.q4 != null)
							relativeFiles = m_Session.Engine.q4.r(dir, m_Name, extensions);
						else
						{
							if (!Directory.Exists(dir))
								continue;

							var fullDir = Path.GetFullPath(dir);
							relativeFiles = Directory.GetFiles(fullDir, "*", SearchOption.AllDirectories).ArraySelect(f => f.Substring(fullDir.Length).TrimStart('\\'));
						}

						foreach (var f in relativeFiles)
						{
							var ext = Path.GetExtension(f);
							if (ext == "")
								ext = ".";
							if (!extensions.Contains(ext))
								continue;
							if (m_Cancel)
								throw new OperationCanceledException();

							if(m_Session.Engine.q4 != null)
								result.Add(new PossibleIncludedFile(IncludePathHelper.l(dir, f), f));
							else
							{
								var path = Path.GetFullPath(Path.Combine(dir, f));

								// Reads the whole file. A read error aborts the entire search
								// through the outer catch.
								string t = File.ReadAllText(path);
								if (SearchTextForDeclaration(t))
									result.Add(new PossibleIncludedFile(path, f.Replace('\\', '/')));
							}
						}
					}

					{
						var intermediateResults = new List<PossibleIncludedFile>();
						{
							ISymbolCacheUpdateScope scope = null;
							try
							{
								var existingContainers = m_Session.Engine.l1?.LookupContainersProvidingSymbol(m_Name);
								// Results whose cached container entry equals their current file
								// info are dropped; those headers reach the suggestions from
								// existingContainers instead, and no re-analysis is needed.
								var existingInfo = m_Session.Engine.l1?.ContainedSymbols?.ToOverridingDictionary(s => s.Path, null) ?? new Dictionary<string, SymbolContainerInfo>();
								result.RemoveAll(
									r => existingInfo.TryGetValue(r.FullPath, out var existing)
									&& existing.Equals(GetContainerInfoFromFile(r.FullPath)));

								foreach (var c in (existingContainers).EnsureNotNull())
								{
									var f = MakeRelativeIncludeFile(c.Path.Replace('\\', '/'), m_SearchDirectories, null);
									if (f.RelativePath != null)
										intermediateResults.Add(f);
								}

								// If l1 is null, the lookups above yield null and this call
								// throws. The exception is caught, scope stays null, and the
								// analysis still runs but records nothing, since using and ?.
								// accept null.
								scope = m_Session.Engine.l1.BeginUpdating();
							}
							catch (Exception ex)
							{
								m_Session.LanguageService.LogException(ex, "while trying to update known declaration cache");
							}
							using (scope)
							{
								for (int p = 0; p < result.Count; p++)
								{
									StatusText = string.Format("Analyzing {0}...", result[p]);
									// Progress is the fraction of analysed files, e.g. 3 of 12
									// gives 0.25. The earlier -1 marks the scanning phase.
									SearchProgress = (double)p / (double)result.Count;

									var containerInfo = GetContainerInfoFromFile(result[p].FullPath);

									var symbols = m_Session.FindSymbols(result[p].FullPath, namespacesToSearch)?.ArrayWhere(s => s.b());
									if(!symbols.IsNullOrEmpty())
										scope?.AddSymbolEntry(containerInfo, symbols.ArraySelect(s => s.c));

									// When FindSymbols returns null the whole chain is null, so
									// the file is skipped. Otherwise the file needs an entry whose
									// c equals the name and whose b() holds.
									if (symbols?.FirstOrDefault(IsDeclarationOfOurSymbol).c != null)
									{
										var file = MakeRelativeIncludeFile(result[p].FullPath.Replace('\\', '/'), m_SearchDirectories, result[p].RelativePath);
										intermediateResults.Add(file);
									}

									if (m_Cancel)
										throw new OperationCanceledException();
								}
								try
								{
									// A merge failure is only logged, so suggestions are still
									// published.
									scope?.Complete();
								}
								catch (Exception ex)
								{
									m_Session.LanguageService.LogException(ex, "while trying to merge known declaration cache");
								}
							}
						}

						RemoveInappropriateHeaders(intermediateResults);
						Suggestions = intermediateResults.Distinct(new IncludeArgumentComparer()).ToArray();
						// State and StatusText are set after Suggestions, so listeners of State
						// already see the final list.
						if (Suggestions.Length == 0)
						{
							State = DeclarationSearchState.NotFound;
							StatusText = "Could not find any header files declaring '" + m_Name + "'.";
						}
						else if (Suggestions.Length == 1)
						{
							State = DeclarationSearchState.OneFound;
							StatusText = "Found a declaration of '" + m_Name + "' in " + Suggestions[0].IncludeArgument + ".";
						}
						else
						{
							State = DeclarationSearchState.MultipleFound;
							StatusText = "Found multiple files providing a definition of '" + m_Name + "'.";
						}
					}
				}
				catch (Exception ex)
				{
					// Cancellation also ends here, and the exception message becomes the status
					// text.
					m_Session.LanguageService.LogException(ex, "while trying to search for " + m_Name);
					StatusText = ex.Message;
					State = DeclarationSearchState.NotFound;
				}
			}

			/// <summary>
			/// Accepts an occurrence only when CharClassifier.e rejects both neighbouring
			/// characters. Occurrences at the very start or end of the text never count, so
			/// "foo(x)" at index 0 does not match "foo".
			/// </summary>
			private bool SearchTextForDeclaration(string text)
			{
				int prev = 0;
				if (string.IsNullOrEmpty(m_Name))
					return false;
				int symbolStart = text.IndexOf(m_Name);
				while (symbolStart >= 0)
				{
					if (symbolStart > 0 && symbolStart + m_Name.Length < text.Length)
						if (!CharClassifier.e(text[symbolStart - 1]) && !CharClassifier.e(text[symbolStart + m_Name.Length]))
							return true;

					prev = symbolStart + m_Name.Length;
					symbolStart = text.IndexOf(m_Name, prev);
				}

				return false;
			}

			public void IncludeFile(PossibleIncludedFile file)
			{
				// An empty relative path falls back to the first suggestion, or to a default value
				// when there is none.
				if (file.RelativePath.IsNullOrEmpty())
					file = Suggestions?.FirstOrDefault() ?? default(PossibleIncludedFile);

				AppendIncludeFile(m_TextLines, file);
				IsRelevant = false;
			}

			bool IsDeclarationOfOurSymbol(SymbolEntry s) => s.c == m_Name && s.b();
		}

		/// <summary>
		/// Equality uses only IncludeArgument, so headers at different full paths with the same
		/// include argument count as one, and Distinct keeps the first.
		/// </summary>
		class IncludeArgumentComparer : IEqualityComparer<PossibleIncludedFile>
		{
			public bool Equals(PossibleIncludedFile x, PossibleIncludedFile y) => x.IncludeArgument.Equals(y.IncludeArgument);
			public int GetHashCode(PossibleIncludedFile obj) => obj.IncludeArgument.GetHashCode();
		}
	}
