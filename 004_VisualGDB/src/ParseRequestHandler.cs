/*
 * Serves editor parse requests for C/C++ source. Submit checks that each request carries an editor
 * and an EditorContext, then dispatches by request subtype to code completion, error-check/outline
 * reporting, method tips, go-to, data tips or expression analysis. Brace, keyword, directive and
 * reference highlighting runs first whenever a Core request carries a brace sink. Code completion
 * classifies the caret token and the text before the caret to pick a specialised provider
 * (directive keywords, include paths, override lists, goto labels), or else the general suggestion
 * list after dismissal filters. The nested provider classes keep what was gathered at request time
 * and build a CompletionResult only when GetResult is called.
 */
using CppProjectEngine.Interfaces;
using CppProjectEngine.Parser;
using CppProjectEngine.Settings;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;
using ZalmeZa.Parsing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EditGesture = CompletionCommitHandler.EditGesture;
using SuggestedHeaderFile = GalleRio.CppEngine.SuggestedHeaderFile;
using ParsedOverridableMethodHierarchy = SymbolTableData;

/// <summary>
/// Apart from the host and a logger created once in the constructor, the handler keeps no state;
/// each Submit call works only on the request passed in.
/// </summary>
public class ParseRequestHandler : ISourceParseRequestSink
{
	/// <summary>
	/// Settings are read through Host on every use, so a changed setting takes effect on the next
	/// request without recreating the handler.
	/// </summary>
	public readonly PathUtilities2 Host;
	private readonly ILogger _contextLogger;
	/// <summary>
	/// Mirrors the same setting that SupportsType checks before accepting AdvancedQuickInfoRequest.
	/// </summary>
	public bool ReplaceQuickInfoTooltipsEnabled => Host.Settings.CodeJumps.ReplaceQuickInfoTooltips;

	public ParseRequestHandler(PathUtilities2 host)
	{
		Host = host;
		// Scoped logger for operation scopes and diagnostics; the missing-source error in Submit
		// is written to Host.Log directly instead.
		_contextLogger = host.Log.CreateScope(EntryLogger.Component.CppParser);
	}

	public void Submit(SourceParseRequest request)
	{
		// The scope wraps the whole dispatch, so every branch, including the early returns, is
		// logged under one operation; a null request is concatenated as an empty string.
		using (_contextLogger.BeginOperation("Parse - " + request, -1, ScopeOptions.Default))
		{
			// A request with no editor, or whose source is not an EditorContext, is logged as an
			// error and dropped without any Result being set.
			var file = request?.Source as EditorContext;
			if (request?.Editor == null || file == null)
			{
				Host.Log.WriteEntryAt(EntryLogger.EntryType.Error, EntryLogger.Component.CppParser, "Parser invoked without a source object", DateTime.Now);
				return;
			}

			// Captured before any parsing and handed to SuggestionListProvider, so it records when
			// the request was received rather than when the list is built.
			var ts = DateTime.Now;
			if (request is SourceParseRequest.Core coreRequest)
			{
				// Runs for every Core request, ahead of brace matching and every subtype branch.
				file.CodeSense.FlushUnsavedContents();

				// Brace highlighting depends only on the sink, not on the request subtype; a
				// SyntaxException is ignored without logging, other exceptions are logged, and the
				// dispatch below continues either way.
				if (coreRequest.OptionalBraceSink != null)
				{
					try
					{
						coreRequest.OptionalBraceSink.SetResults(DoParseBracesMatches(coreRequest, file));
					}
					catch (Exception e)
					{
						if (!(e is CppEngine.Statements.SyntaxException))
							file.Logger.LogException(e, "while trying to match braces", ProbeOptions.None);
					}
				}

				if (coreRequest is SourceParseRequest.CodeComplete codeComplete)
				{
					// Uses the token carried by the request; when none is present (Token 0) it
					// looks up the token at the caret offset.
					var cpos = coreRequest.Context.Token;
					if (cpos.Token == 0)
						cpos = cpos.At(coreRequest.Context.Caret.CharOffset);
					var tt = SourceRangeHelpers.ToTokenType(cpos.Token);
					// Set for keyword, identifier and macro tokens; the query position then
					// becomes the token start instead of the caret, so completion covers the whole
					// token under the caret.
					bool acceptTokenTypeAsFinalAnswer = false;
					// Directive keywords and include paths are offered only when no immediate
					// range is attached; both branches return before the general completion path.
					if (tt == Lexer2.TokenType.PreprocessorDirective && coreRequest.Immediate == null)
					{
						codeComplete.Result = new KeywordCompletionProvider(file, coreRequest.Context.Caret.Line, cpos.Start, file.CodeSense.Host.GetPreprocessorDirectives());
						return;
					}
					else if (tt == Lexer2.TokenType.IncludeDirectiveArgument && coreRequest.Immediate == null)
					{
						codeComplete.Result = DoParseIncludeDirectivePath(coreRequest, file);
						return;
					}
					else if (tt == Lexer2.TokenType.Keyword || tt == Lexer2.TokenType.Identifier || tt == Lexer2.TokenType.PreprocessorMacro)
						acceptTokenTypeAsFinalAnswer = true;
					else if (tt == Lexer2.TokenType.Comment || tt == Lexer2.TokenType.StringLiteral || tt == Lexer2.TokenType.CharacterLiteral)
					{
						// Inside comments and string or character literals no completion is
						// produced and Result stays unset.
						if (_contextLogger.IsActive)
							_contextLogger.Log("Ignoring code completion request inside comment/literal at " + Path.GetFileName(file.FilePath) + ":(" + coreRequest.Context.Caret.OneBasedText + ")", Constants.Info);
						return;
					}

					EditGesture gesture = EditGesture.None;

					int forcedCaretPos = -1;
					bool forceCreationOfTooltip = false;
					bool forceSuppressionOfTooltip = false;
					// Text from column 0 up to the caret; when it is null, gesture stays None and
					// every line-based adjustment below is skipped.
					var line = ((ITextSource)coreRequest.Editor).TextInRange(SourceRange.MakeSingleLine(coreRequest.Context.Caret.Line, 0, coreRequest.Context.Caret.CharOffset), true);
					if (line != null)
					{
						// The directive name is the text after '#' up to the first space or tab,
						// e.g. "  #if FOO" gives "if", selecting BooleanCondition and forcing a
						// tooltip; "#define X" gives "define", which later suppresses automatic
						// lists. A space between '#' and the name gives an empty name, which
						// matches no case.
						if (line.TrimStart().StartsWith("#"))
						{
							var modified = line.TrimStart().Substring(1);
							var offset = modified.IndexOfAny(new[] { ' ', '\t' });
							if (offset != -1)
								modified = modified.Substring(0, offset);
							switch (modified)
							{
								case "include":
									break;
								case "if":
								case "elif":
									gesture = EditGesture.BooleanCondition;
									forceCreationOfTooltip = true;
									break;
								case "ifdef":
								case "undef":
								case "ifndef":
									forceCreationOfTooltip = true;
									break;
								case "line":
								case "error":
								case "pragma":
								case "define":
									forceSuppressionOfTooltip = true;
									break;
							}
						}
						else if (tt == default(Lexer2.TokenType))
						{
							// With no token type, the last whitespace-separated word before the
							// caret picks the gesture. For "x = new" the last space is at 3, the
							// word is "new", forcedCaretPos becomes 4 and the gesture is
							// ObjectCreation; with no whitespace at all the offset is -1 and the
							// whole line is the word.
							cpos = cpos.At(coreRequest.Context.Caret.CharOffset);
							try
							{
								line = line.TrimEnd();
								var offset = line.LastIndexOfAny(new[] { ' ', '\t' });
								var modified = line.Substring(offset + 1);
								if (modified == "new")
								{
									forcedCaretPos = offset + 1;
									gesture = EditGesture.ObjectCreation;
								}
								else if (modified == "return")
								{
									forcedCaretPos = offset + 1;
									gesture = EditGesture.ReturnValue;
								}
							}
							catch (Exception e)
							{
								_contextLogger.LogException(e, "while trying to scan the preceding token", ProbeOptions.None);
							}
						}
						else if (tt == Lexer2.TokenType.Bracket)
						{
							// After a bracket, spaces and tabs are removed and a trailing "((",
							// ",(" or "=(" selects DefaultParameter; e.g. "foo(a, (" becomes
							// "foo(a,(" and ends with ",(".
							var trimmed = line.Replace(" ", "").Replace("\t", "");
							if (trimmed.EndsWith("((") || trimmed.EndsWith(",(") || trimmed.EndsWith("=("))
							{
								gesture = EditGesture.DefaultParameter;
							}
						}
						// Checked for every line shape: a trimmed line that is "override" or ends
						// in that word gets an override list. A null result or an exception,
						// including the one DoParseOverridableMethods throws when no methods
						// exist, falls through to general completion.
						var trimmed1 = line.Trim();
						if (trimmed1 == "override" || trimmed1.EndsWith(" override") || trimmed1.EndsWith("\toverride"))
						{
							try
							{
								codeComplete.Result = DoParseOverridableMethods(coreRequest, file);
								if (codeComplete.Result != null)
									return;
							}
							catch (Exception e)
							{
								_contextLogger.LogException(e, "while trying to build an overridable method list", ProbeOptions.None);
							}
						}
					}

					// forcedCaretPos, when set, replaces qpos only for the GetCompletions call;
					// SuggestionListProvider still receives qpos.
					int qpos = (acceptTokenTypeAsFinalAnswer ? cpos.Start : coreRequest.Context.Caret.CharOffset);
					// Label completion needs the text before the token start to end in "goto" as a
					// whole word: exactly "goto" or preceded by whitespace, so "x = gotox" or
					// "mygoto" does not qualify.
					if (line != null && line.Length > 4)
					{
						var substr = line.Substring(0, Math.Min(cpos.Start, line.Length)).Trim();
						if (substr.EndsWith("goto"))
							if (substr.Length == 4 || char.IsWhiteSpace(substr[substr.Length - 5]))
							{
								// Every line of the document is matched; a line such as "  retry:
								// x++;" contributes "retry". The labels become a snippet list and
								// no further completion runs.
								var rx = new Regex(@"^[ \t]*([a-zA-Z0-9_]+):[ \t]*");
								int count = ((TextDocument2)coreRequest.Editor).LineCount;
								var labels = new List<string>();
								for (int i = 0; i < count; i++)
								{
									var lt = SourceRangeExtensions.GetLineText((ITextSource)coreRequest.Editor, i);
									if (lt != null)
									{
										var m = rx.Match(lt);
										if (m.Success)
											labels.Add(m.Groups[1].Value);
									}
								}

								codeComplete.Result = new SnippetCompletionProvider(file, coreRequest.Context.Caret.Line, cpos.Start, labels.ToArray());
								return;
							}
					}

					ImmediateCompletionData immediateCompletionData = null;
					// The statement boundary is computed only when the request carries a valid
					// ViewRange as its immediate range.
					if (coreRequest.Immediate is ViewRange ir && ir.Range.IsValid)
						immediateCompletionData = GetImmediateStatement(coreRequest, file, line, ir.Range);

					// The ReturnValue gesture and the directive-derived tooltip flag are passed as
					// the boolean arguments, along with the line text and token type as additional
					// context.
					var replacement = file.GetCompletions(coreRequest.Context.Caret.Line, forcedCaretPos != -1 ? forcedCaretPos : qpos,
						new AdditionalCompletionContext
					{
						LineBeforeCursor = line,
						TokenType = tt
					},
						gesture == EditGesture.ReturnValue, forceCreationOfTooltip, forceCreationOfTooltip, immediateCompletionData);
					#region Dismissal filtering

					// Filters apply only to automatic requests; an explicit invocation always
					// skips them. Each dismissal returns with Result unset.
					if (!codeComplete.IsExplicit)
					{
						if (replacement.Metadata.InArgumentName)
						{
							_contextLogger.Log("Suppressing code suggestion list while entering variable name", Constants.Info);
							return;
						}
						else if (forceSuppressionOfTooltip)
						{
							_contextLogger.Log("Suppressing code suggestion list while expecting free text", Constants.Info);
							return;
						}
						else if (replacement.Metadata.ContextKind == CompletionContextKind.Option28)
						{
							_contextLogger.Log("Suppressing code suggestion list while expecting type qualifiers", Constants.Info);
							return;
						}
					}


					// An empty list directly after '.', '::' or '->' returns without a Result,
					// whether or not the request was explicit.
					if (replacement.Items.Length == 0 && line != null)
					{
						if (line.EndsWith(".") || line.EndsWith("::") || line.EndsWith("->"))
						{
							_contextLogger.Log("Empty suggestion list returned after a scope operator. Probably a syntax error. Suppressing snippet display.", Constants.Info);
							return;
						}
					}

					#endregion

					// IsMatching from the request context is passed as the provider's isDelayed
					// flag.
					codeComplete.Result = new SuggestionListProvider(file, replacement, coreRequest.Context.Caret.Line, qpos, gesture, ts, coreRequest.Context.IsMatching);
				}
				else if (coreRequest is SourceParseRequest.Check check)
				{
					// The check result is built only from an existing parse result; the Tracker is
					// notified, and OutlineReporter acquires the result again when Report is
					// called. Exceptions are logged and leave Result unset.
					try
					{
						using (var handle = file.AcquireParseResult(false, false))
						{
							if (handle?.Target != null)
							{
								file.Tracker.OnUnitParsed(handle.Target.Owner);
								check.Result = new OutlineReporter(file, handle.Target.Owner);
							}
						}
						return;
					}
					catch (Exception e)
					{
						file.Logger.LogException(e, "while trying to check source for errors", ProbeOptions.None);
						return;
					}
				}
				else if (coreRequest is SourceParseRequest.MethodTip tip)
				{
					// Result is null when no overloads are found.
					tip.Result = DoParseFunctionSignatures(coreRequest, file);
					return;
				}
				else if (coreRequest is SourceParseRequest.GoTo goTo)
				{
					// Same token lookup as code completion: fall back to the token at the caret
					// when the request carries none.
					var cpos2 = coreRequest.Context.Token;
					if (cpos2.Token == 0)
						cpos2 = cpos2.At(coreRequest.Context.Caret.CharOffset);
					// On an include argument the target is the resolved header file; when
					// resolution fails (logged in DoGetIncludeFilePath) Result stays unset.
					if (SourceRangeHelpers.ToTokenType(cpos2.Token) == Lexer2.TokenType.IncludeDirectiveArgument)
					{
						var path2 = DoGetIncludeFilePath(file, coreRequest);
						if (path2 != null)
							goTo.Result = new FixedTextGoToProvider(path2);
						return;
					}
					// Token text is taken only when a token exists; End is inclusive, hence the +1
					// for the exclusive range end.
					string text = null;
					if (cpos2.Token != 0)
						text = ((ITextSource)coreRequest.Editor).TextInRange(SourceRange.MakeSingleLine(coreRequest.Context.Caret.Line, cpos2.Start, cpos2.End + 1), false);

					var jumpOptions = ReferenceFilter.IncludeGlobalSymbols;
					var coords = new SourceCoordinates(coreRequest.Context.Caret.Line, cpos2.Start);
					// The setting adds NoExpansion to the filter for every lookup below.
					if (Host.Settings.Indexing.Other.PreprocessorMacrosHideExpandedSymbols)
						jumpOptions |= ReferenceFilter.NoExpansion;
					// GotoDefinition searches declarations and definitions; any other go-to
					// command searches declarations only.
					var findOptions = goTo.GoToCommandKind == CommandKind.GotoDefinition ? FindOptions.Declarations | FindOptions.Definitions : FindOptions.Declarations;
					var references = file.FindReferences(coords, SourceRangeHelpers.ToTokenType(cpos2.Token), text, false, jumpOptions, findOptions, false, EditorContext.ReferenceMode.IncludeReferencingFile);

					// When the first lookup returns null and token text exists, a second lookup
					// treats the token as a preprocessor macro and adds PreprocessorMacros to the
					// filter.
					if (references == null && text != null && (jumpOptions & ReferenceFilter.TypenamesOnly) != ReferenceFilter.TypenamesOnly)
						references = file.FindReferences(coords, Lexer2.TokenType.PreprocessorMacro, text, false, jumpOptions | ReferenceFilter.PreprocessorMacros, findOptions, false, EditorContext.ReferenceMode.IncludeReferencingFile);
					// A LocationResult is created even when references are still null.
					goTo.Result = new LocationResult(references, file, coords);
					return;
				}
				else if (coreRequest is SourceParseRequest.DataTip dataTip)
				{
					dataTip.Result = BuildDataTip(coreRequest.Context.Caret, (TextDocument2)coreRequest.Editor, coreRequest.Context.Token, file, false);
					return;
				}
				else if (coreRequest is SourceParseRequest.AnalyzeExpression ae)
				{
					// Result is null when no entity or usable declaration scope is found at the
					// caret.
					ae.Result = Analyze(file, ae);
					return;
				}
			}
			else if (request is AdvancedQuickInfoRequest aqir && !aqir.IsCanceled)
			{
				// A request that the hover canceled before it was served is dropped. No hit token is
				// given, so BuildDataTip looks up the token at the location.
				aqir.Result = BuildDataTip(aqir.Location, (TextDocument2)request.Editor, default(TokenSpan), file, true);
			}
		}
	}

	/// <summary>
	/// Finds reference entities at the caret, takes the first one, locates the document entity
	/// whose SymbolKey equals its name, and builds an evaluation context for the request's
	/// expression at that declaration's scope. Returns null when there is no parse result, no
	/// candidate, an invalid declaration or a ScopeId equal to uint.MaxValue.
	/// </summary>
	private EditorContracts.IEditorHost Analyze(EditorContext file, SourceParseRequest.AnalyzeExpression request)
	{
		using (var handle = file.AcquireParseResult(false, false))
		{
			var unit = handle.Target;
			if (unit != null)
			{
				var candidates = file.CodeSense.GetReferenceEntities(file.Handle, file.FilePath, handle.Target, request.Context.Caret, Lexer2.TokenType.Invalid, null, ReferenceFilter.Default);
				if (candidates != null && candidates.Length != 0)
				{
					unit.GetTarget();
					var entry = unit.Owner.Document.Entities.FirstOrDefault(e => e.Value.SymbolKey == candidates[0].Name);
					var declaration = unit.Owner.Document.GetDeclaration(entry.Key);
					string[] directories = file.CodeSense.Host.GetSourceDirectories();
					if (declaration.IsValid && declaration.ScopeId != uint.MaxValue)
					{
						// The expression is formatted with Format(true), and the project's source
						// directories are passed along with the scope id and range.
						var context = new ExpressionEvaluationContext(unit.Owner.Document, declaration.ScopeId, declaration.ScopeRange, directories, request.Expression.Format(true), null);
						return new ExpressionInfo(context);
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns null when no token is found or when anything throws. While debugging, no tooltip or
	/// symbol is built, but a DataTipInfo covering the token range is still returned with a null
	/// tooltip.
	/// </summary>
	private DataTipInfo BuildDataTip(SourceCoordinates location, TextDocument2 editor, TokenSpan cpos, EditorContext file, bool advanced = false)
	{
		try
		{
			// A default TokenSpan from the advanced quick-info path means the token is looked up
			// at the location.
			if (cpos.Token == 0)
				cpos = ((ISourceDocument)editor).GetTokenInfo(location);

			if (cpos.Token == 0)
				return null;

			TooltipBuilder.TooltipResult tooltip = null;
			SymbolId symbol = default(SymbolId);
			if (!Host.Services.IsDebugging)
			{
				var text = ((ITextSource)editor).TextInRange(SourceRange.MakeSingleLine(location.Line, cpos.Start, cpos.End + 1), true);
				EntityReferences[] refs;
				tooltip = file.BuildTooltip(new SourceCoordinates(location.Line, cpos.Start), SourceRangeHelpers.ToTokenType(cpos.Token), text, editor, out refs);
				// The tooltip is cut to the configured line limit before being wrapped.
				tooltip?.LimitLines(Host.Settings.CodeCompletion.TooltipLineLimit);
				// A symbol is attached only for advanced requests with exactly one reference whose
				// kind passes ShouldAnnotate; otherwise the default SymbolId is kept.
				if (advanced && refs != null && refs.Length == 1 && SymbolKindExtensions2.ShouldAnnotate(refs[0].Entity.Kind, Host.Settings, true))
					symbol = new SymbolId(refs[0].Entity, file.Handle, file.FilePath);
			}
			return new DataTipInfo(file.CodeSense, tooltip, SourceRange.MakeSingleLine(location.Line, cpos.Start, cpos.End + 1), symbol);
		}
		catch (Exception ex)
		{
			_contextLogger.LogException(ex, "while trying to build data tip", ProbeOptions.None);
			return null;
		}
	}

	/// <summary>
	/// Converts every failure of ResolveIncludePath, including the detailed not-found message, into
	/// a logged error and a null result.
	/// </summary>
	private string DoGetIncludeFilePath(EditorContext file, SourceParseRequest.Core core)
	{
		try
		{
			return ResolveIncludePath(file, (TextDocument2)core.Editor, core.Context.Caret);
		}
		catch (Exception e)
		{
			_contextLogger.LogException(e, "parser error", ProbeOptions.None);
			return null;
		}
	}

	/// <summary>
	/// Finds the include argument around the caret and resolves it. For `#include "foo/bar.h"` with
	/// the caret at 12, the backward search finds '"' at 9, the forward search finds '"' at 19, the
	/// argument is "\"foo/bar.h\"" and fileName is "foo/bar.h". Throws with a descriptive message
	/// at each failing step.
	/// </summary>
	public static string ResolveIncludePath(EditorContext file, TextDocument2 editor, SourceCoordinates location)
	{
		int lineLength = editor.GetLineLength(location.Line);
		string line = ((ITextSource)editor).TextInRange(SourceRange.MakeSingleLine(location.Line, 0, lineLength), true);
		if (location.CharOffset < 0 || location.CharOffset > line.Length)
			throw new Exception("Invalid coordinates in source file");
		// A caret on the closing delimiter or past the end is moved back two characters: for a
		// 20-character line, caret 19 becomes 17, so the backward search does not stop on the
		// closing quote itself.
		if (location.CharOffset >= line.Length - 1)
			location.CharOffset -= 2;

		// Both delimiters are searched from the same offset, so '<' pairs with '"' or '>' without
		// checking the kind.
		int start = line.LastIndexOfAny(new[] { '<', '"' }, location.CharOffset);
		int end = line.IndexOfAny(new[] { '>', '"' }, location.CharOffset);
		if (start == -1 || end == -1 || end < start)
			throw new Exception("Cannot find #include directive argument");

		string argument = line.Substring(start, end - start + 1);
		// A length below 2 happens when start and end land on the same quote character.
		if (argument.Length < 2)
			throw new Exception("Cannot find extract file name from the #include directive argument");

		string fileName = argument.Substring(1, argument.Length - 2);
		bool isQuoted = argument[0] == '"';
		try
		{
			// Rooted paths are returned without an existence check; exceptions from invalid path
			// characters are ignored and resolution continues.
			if (Path.IsPathRooted(fileName))
				return fileName;
		}
		catch
		{
		}

		string localPath = null;
		// Only the quoted form tries the current file's directory first; the angle form goes
		// straight to the include directories.
		if (isQuoted)
		{
			try
			{
				localPath = Path.Combine(Path.GetDirectoryName(file.FilePath), fileName);
				if (File.Exists(localPath))
					return localPath;
			}
			catch
			{
			}
		}

		// Without include directories for the file, resolution fails with the file and project
		// paths in the message.
		string[] includeDirs = file.GetIncludeDirectories();
		if (includeDirs == null)
			throw new Exception(string.Format("Cannot query include path for {0} in {1}", file.FilePath, file.CodeSense.ProjectPath));

		string found = file.CodeSense.FindSourceFile(includeDirs, fileName);
		if (found != null)
			return found;

		// The message lists every combined path that was tried, marking directories that
		// Path.Combine rejects, plus the local path when a quoted include tried it.
		var message = new StringBuilder();
		message.AppendFormat("Cannot find '{0}' in any of the include directories. Tried:\r\n", fileName);
		foreach (var dir in includeDirs)
		{
			try
			{
				message.AppendLine("    " + Path.Combine(dir, fileName));
			}
			catch
			{
				message.AppendLine("    (invalid dir) " + dir);
			}
		}
		if (localPath != null)
			message.AppendFormat("    {0}", localPath);
		throw new Exception(message.ToString());
	}

	/// <summary>
	/// Works out where the statement containing the immediate range begins. On any failure the
	/// error is logged and StatementStart is (-1, -1), so completion still proceeds with the line
	/// text.
	/// </summary>
	ImmediateCompletionData GetImmediateStatement(SourceParseRequest.Core coreRequest, EditorContext file, string line, SourceRange immediateRange)
	{
		try
		{
			// The cursor starts on the immediate range's first line; when the request carries
			// text, it is split on '\n' and handed to the cursor.
			using (var cursor = file.CreateScanCursor(immediateRange.InclusiveStart.Line, int.MaxValue, (TextDocument2)coreRequest.Editor, coreRequest.Context.Text?.Split('\n')))
			{
				var statementStart = FindStatementStart(cursor, immediateRange.InclusiveStart.Line, int.MaxValue);
				return new ImmediateCompletionData
				{
					Expression = line,
					OriginalLine = immediateRange.InclusiveStart.Line,
					StatementStart = statementStart,
				};
			}
		}
		catch (Exception e)
		{
			file.Logger.LogException(e, "while trying to determine the bounds of the current statement", ProbeOptions.None);
			return new ImmediateCompletionData
			{
				Expression = line,
				OriginalLine = immediateRange.InclusiveStart.Line,
				StatementStart = new SourceCoordinates(-1, -1),
			};
		}
	}

	/// <summary>
	/// Walks tokens backward from the cursor: for "x = 1; y = fo" it stops at ';' and returns that
	/// token's End; for "while (n) fo" it returns the start of "while". Tokens inside balanced
	/// braces are skipped. The line argument is used only in the exception message.
	/// </summary>
	public static SourceCoordinates FindStatementStart(SyntaxSessions.ScanCursor cursor, int line, int maxLine = int.MaxValue)
	{
		// Each '}' raises the balance and each '{' lowers it while it is positive, so a '{' seen
		// at balance 0 is the enclosing block's opening brace and ends the search.
		var balance = 0;
		foreach (var token in cursor.Scan(false, maxLine, -1, false))
		{
			var text = cursor.GetText(token);
			if (text == "}")
				balance++;
			else if (balance > 0 && text == "{")
				balance--;
			else if (balance == 0)
			{
				if (text == "if" || text == "for" || text == "do" || text == "while")
				{
					return new SourceCoordinates { Line = token.Line, CharOffset = token.Token.Start };
				}
				else if (text == ";" || text == "{")
				{
					return new SourceCoordinates { Line = token.Line, CharOffset = token.Token.End };
				}
			}
		}

		// Reaching the start of the file throws; GetImmediateStatement catches this and reports an
		// unknown start.
		throw new Exception("Reached beginning of file while trying to find the start of statement on line " + (line + 1));
	}


	/// <summary>
	/// Builds the method-tip data for the call around the caret, optionally with the immediate
	/// statement bounds; returns null when FindOverloads yields no overload list.
	/// </summary>
	private OutlineInfo DoParseFunctionSignatures(SourceParseRequest.Core coreRequest, EditorContext file)
	{
		ImmediateCompletionData id = null;
		if (coreRequest.Immediate is ViewRange ir && ir.Range.IsValid)
			id = GetImmediateStatement(coreRequest, file, ((ITextSource)coreRequest.Editor).TextInRange(SourceRange.MakeSingleLine(coreRequest.Context.Caret.Line, 0, coreRequest.Context.Caret.CharOffset), true), ir.Range);
		var cpos = coreRequest.Context.Token;
		var location = coreRequest.Context.Caret;
		var ttype = SourceRangeHelpers.ToTokenType(cpos.Token);
		// Inside a string or character literal the lookup position moves to the literal's first
		// character.
		if (ttype == Lexer2.TokenType.CharacterLiteral || ttype == Lexer2.TokenType.StringLiteral)
			location = location.WithCharOffset(cpos.Start);
		var overloads = file.FindOverloads(location, id);
		if (overloads.Overloads == null)
			return null;
		return new MethodTipInfo(overloads, coreRequest.Context.Text, location, file);
	}

	/// <summary>
	/// Collects one highlight entry per recognised token at the caret: bracket pairs,
	/// loop/switch/if blocks, matching preprocessor conditionals, and references to the same
	/// identifier. Returns null when nothing was found or the cursor has no tokens.
	/// </summary>
	private ScopeInfo[] DoParseBracesMatches(SourceParseRequest.Core coreRequest, EditorContext file)
	{
		var result = new List<ScopeInfo>();
		CppLanguageServiceSettings settings = file.CodeSense.Host.Settings;
		bool highlightLoops = settings.BracketHighlight.HighlightLoops;
		bool highlightConditionals = settings.BracketHighlight.HighlightConditionals;
		bool highlightSwitches = settings.BracketHighlight.HighlightSwitches;
		int maxDistance = settings.BracketHighlight.MaxUpwardScanDistance;
		int caretLine = coreRequest.Context.Caret.Line;
		// A non-positive MaxUpwardScanDistance means unlimited. The limit is the line distance
		// from the caret line and applies only to the keyword and directive scans, not to
		// FindMatchingBracket or FindStatementBlock.
		if (maxDistance <= 0)
			maxDistance = int.MaxValue;

		using (var scanner = file.CreateScanCursor(coreRequest.Context.Caret.Line, coreRequest.Context.Caret.CharOffset, (TextDocument2)coreRequest.Editor, coreRequest.Context.Text?.Split('\n')))
		{
			var tokens = scanner.GetCurrentTokens();
			if (tokens == null || tokens.Length == 0)
				return null;

			foreach (var token in tokens)
			{
				if (token.Token.Type == Lexer2.TokenType.Bracket)
				{
					string text = scanner.GetText(token);
					if (text.Length >= 1)
					{
						// The pair is added even when no match exists, in which case the second
						// range is the default range.
						var match = FindMatchingBracket(scanner, text[0], token.Token.Start);
						result.Add(new ScopeInfo(new[] { token.GetRange(), match }));
					}
				}
				else if (token.Token.Type == Lexer2.TokenType.Keyword)
				{
					string keyword = scanner.GetText(token);
					bool handled = false;
					// The switch condition does not depend on highlightLoops because && binds
					// tighter than ||. A block is used only when it has at least two keywords,
					// such as do...while.
					if (highlightLoops && (keyword == "for" || keyword == "do" || keyword == "while") || highlightSwitches && keyword == "switch")
					{
						var block = SyntaxSessions.FindStatementBlock(scanner, true, token.Line, token.Token.Start, Host.Settings.Formatting);
						if (block != null && block.Keywords.Count >= 2)
						{
							result.Add(new ScopeInfo(block.GetRanges()));
							handled = true;
						}
					}

					// "while" counts as a loop jump too, so a "while" the block route did not
					// handle is treated like break or continue. The break/case/default search also
					// requires HighlightLoops.
					bool isLoopJump = keyword == "break" || keyword == "continue" || keyword == "while";
					bool isSwitchJump = keyword == "break" || keyword == "case" || keyword == "default";
					if (!handled && highlightLoops && (isLoopJump || isSwitchJump))
					{
						var position = new SourceCoordinates(token.Line, token.Token.Start);
						// Scans backward for a loop keyword (or switch for switch jumps) whose
						// block contains the token; blocks that end before the token are passed
						// over. The following continue skips the conditional handling even when
						// nothing was found.
						foreach (var previous in scanner.Scan(false, token.Token.Start - 1, -1, false))
						{
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
								break;
							if (previous.Token.Type == Lexer2.TokenType.Keyword)
							{
								string s = scanner.GetText(previous);
								if (isLoopJump && (s == "for" || s == "while" || s == "do") || isSwitchJump && s == "switch")
								{
									var block = SyntaxSessions.FindStatementBlock(scanner, true, previous.Line, previous.Token.Start, Host.Settings.Formatting);
									if (block != null && block.Start < position && block.End > position)
									{
										// Either every range of the enclosing block is
										// highlighted, or only those GetRangesFor returns for this
										// token.
										if (Host.Settings.BracketHighlight.ShowAllRelevantLoopStatements)
											result.Add(new ScopeInfo(block.GetRanges()));
										else
											result.Add(new ScopeInfo(block.GetRangesFor(token)));
										break;
									}
								}
							}
						}
						continue;
					}

					// Walks an if/else-if chain back to its first "if". For "if (a) x; else if (b)
					// y; else z;" with the caret on the last else, it finds if(b), sees "else"
					// right before it, then finds if(a); the token before if(a) is not "else", so
					// the walk stops with ifToken at if(a).
					if (highlightConditionals && (keyword == "if" || keyword == "else"))
					{
						var position = new SourceCoordinates(token.Line, token.Token.Start);
						var ifToken = token;
						// Starting on "if", the walk continues only if the token directly before
						// it is "else"; starting on "else", any tokens may precede the first "if".
						bool expectElse = keyword == "if";
						bool foundIf = false;
						foreach (var previous in scanner.Scan(false, token.Token.Start - 1, -1, false))
						{
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
								break;
							if (expectElse)
							{
								if (previous.Token.Type != Lexer2.TokenType.Keyword)
									break;
								if (scanner.GetText(previous) != "else")
									break;
								expectElse = false;
							}
							else if (previous.Token.Type == Lexer2.TokenType.Keyword && scanner.GetText(previous) == "if")
							{
								expectElse = true;
								ifToken = previous;
								foundIf = true;
							}
						}

						// The chain head is used only when its block encloses the caret token;
						// otherwise the block starting at the token itself is highlighted.
						bool added = false;
						if (foundIf)
						{
							var block = SyntaxSessions.FindStatementBlock(scanner, true, ifToken.Line, ifToken.Token.Start, Host.Settings.Formatting);
							if (block != null && block.Start < position && block.End > position)
							{
								result.Add(new ScopeInfo(block.GetRanges()));
								added = true;
							}
						}
						if (!added)
						{
							var block = SyntaxSessions.FindStatementBlock(scanner, true, token.Line, token.Token.Start, Host.Settings.Formatting);
							if (block != null)
								result.Add(new ScopeInfo(block.GetRanges()));
						}
					}
				}
				else if (token.Token.Type == Lexer2.TokenType.PreprocessorDirective && file.CodeSense.Host.Settings.BracketHighlight.HighlightPreprocessorDirectives)
				{
					// Tokens whose directive kind is the default value are not highlighted.
					var kind = SyntaxSessions.GetDirectiveKind(scanner.GetText(token));
					if (kind != default(SyntaxSessions.DirectiveKind))
					{
						var ranges = new List<SourceRange> { token.GetRange() };
						// If and Else scan forward to the matching EndIf, collecting Else
						// directives at the same depth; EndIf and Else scan backward to the
						// matching If. An Else therefore gets both directions.
						if (kind == SyntaxSessions.DirectiveKind.If || kind == SyntaxSessions.DirectiveKind.Else)
						{
							int depth = 0;
							foreach (var next in scanner.Scan(true, token.Token.Start + 1, -1, false))
							{
								if (Math.Abs(next.Line - caretLine) > maxDistance)
									break;
								if (next.Token.Type == Lexer2.TokenType.PreprocessorDirective)
								{
									var nextKind = SyntaxSessions.GetDirectiveKind(scanner.GetText(next));
									if (nextKind == SyntaxSessions.DirectiveKind.If)
										depth++;
									else if (nextKind == SyntaxSessions.DirectiveKind.EndIf)
									{
										// The post-decrement skips a nested EndIf while depth is
										// positive; at depth 0 the directive is the match. On
										// "#else" in "#if A / #if B / #endif / #else / #endif",
										// forward adds the last #endif, and backward skips #if B
										// after its #endif and adds #if A.
										if (depth-- > 0)
											continue;
										ranges.Add(next.GetRange());
										break;
									}
									else if (nextKind == SyntaxSessions.DirectiveKind.Else && depth == 0)
										ranges.Add(next.GetRange());
								}
							}
						}
						if (kind == SyntaxSessions.DirectiveKind.EndIf || kind == SyntaxSessions.DirectiveKind.Else)
						{
							int depth = 0;
							foreach (var previous in scanner.Scan(false, token.Token.Start - 1, -1, false))
							{
								if (Math.Abs(previous.Line - caretLine) > maxDistance)
									break;
								if (previous.Token.Type == Lexer2.TokenType.PreprocessorDirective)
								{
									var previousKind = SyntaxSessions.GetDirectiveKind(scanner.GetText(previous));
									if (previousKind == SyntaxSessions.DirectiveKind.EndIf)
										depth++;
									else if (previousKind == SyntaxSessions.DirectiveKind.If)
									{
										if (depth-- > 0)
											continue;
										ranges.Add(previous.GetRange());
										break;
									}
									else if (previousKind == SyntaxSessions.DirectiveKind.Else && depth == 0)
										ranges.Add(previous.GetRange());
								}
							}
						}
						// A directive with no counterpart in range yields a single range and is
						// not highlighted.
						if (ranges.Count >= 2)
							result.Add(new ScopeInfo(ranges.ToArray()));
					}
				}
				else if (token.Token.Type == Lexer2.TokenType.Identifier || token.Token.Type == Lexer2.TokenType.PreprocessorMacro)
				{
					// Reference highlighting runs only when enabled and the file has been idle
					// longer than the configured delay.
					if (file.CodeSense.Host.Settings.BracketHighlight.HighlightSameVariableReferences && file.IdleTime > Host.Settings.BracketHighlight.ReferenceHighlightDelay)
					{
						SourceText source = file.CodeSense.ReadSourceText(coreRequest.Context.FileName);
						string name = scanner.GetText(token);
						var references = file.FindReferences(token.Start, token.Token.Type, name, true, ReferenceFilter.Default, FindOptions.AllReferences, true, EditorContext.ReferenceMode.Default);
						if (references != null)
						{
							// The tracker receives the full reference list before it is narrowed
							// below.
							file.Tracker.OnReferencesFound(references);
							foreach (var reference in references)
							{
								// If any reference is a local variable, only the first such
								// reference is kept and the others are dropped from highlighting.
								if (reference.Entity.Kind == SymbolKind.LocalVariable)
								{
									references = new[] { reference };
									break;
								}
							}

							var ranges = new List<SourceRange>();
							foreach (var reference in references)
							{
								if (reference.References != null)
								{
									// The Line values are sorted ascending, converted with
									// ToCharOffset when the source has multibyte characters, then
									// passed to GetCoordinates as offsets and widened to word
									// ranges; invalid ranges are skipped.
									var sorted = new List<CppSession.IncludeEntry>(reference.References);
									sorted.Sort((x, y) => x.Line.CompareTo(y.Line));
									int[] offsets = new int[sorted.Count];
									for (int i = 0; i < sorted.Count; i++)
										offsets[i] = sorted[i].Line;
									if (source.HasMultibyteChars)
										for (int i = 0; i < offsets.Length; i++)
											offsets[i] = source.ToCharOffset(offsets[i]);
									for (int i = 0; i < sorted.Count; i++)
									{
										var coords = ((ISourceDocument)coreRequest.Editor).GetCoordinates(offsets[i]);
										var range = SourceRangeExtensions.GetRangeAt((ISourceDocument)coreRequest.Editor, coords, RangeOptions.Word);
										if (range.IsValid)
											ranges.Add(range);
									}
								}
							}
							if (ranges.Count > 0)
								result.Add(new ReferenceHighlight(references, ranges.ToArray()));
						}
					}
				}
			}
		}

		if (result.Count != 0)
			return result.ToArray();
		return null;
	}

	/// <summary>
	/// Scans from the character after an opening bracket, or before a closing one, keeping a stack
	/// of unmatched same-direction brackets. In "(a[i])" from '(' the '[' is pushed and popped by
	/// ']', and ')' then matches with an empty stack. Only Bracket tokens are pushed or popped;
	/// Operator tokens matter only for ';'.
	/// </summary>
	private static SourceRange FindMatchingBracket(SyntaxSessions.ScanCursor scanner, char bracket, int offset)
	{
		bool forward = Lexer2.IsOpeningBracket(bracket);
		var stack = new Stack<char>();
		foreach (var token in scanner.Scan(forward, offset + (forward ? 1 : -1), -1, false))
		{
			if (token.Token.Type == Lexer2.TokenType.Bracket || token.Token.Type == Lexer2.TokenType.Operator)
			{
				string text = scanner.GetText(token);
				if (text.Length >= 1)
				{
					char ch = text[0];
					// A ';' ends any search that started on an angle bracket, and removes '<' and
					// '>' entries from the stack; the rebuild loop pushes from the bottom up, so
					// the remaining order is kept.
					if (ch == ';')
					{
						if (bracket == '<' || bracket == '>')
							return default(SourceRange);
						if (stack.Contains('<') || stack.Contains('>'))
						{
							char[] items = stack.ToArray();
							stack.Clear();
							for (int i = items.Length - 1; i >= 0; i--)
							{
								if (items[i] != '<' && items[i] != '>')
									stack.Push(items[i]);
							}
						}
					}

					if (token.Token.Type == Lexer2.TokenType.Bracket)
					{
						if (Lexer2.IsOpeningBracket(ch) == forward)
							stack.Push(ch);
						else
						{
							if (stack.Count == 0 && Lexer2.BracketsMatch(ch, bracket))
								return token.GetRange();
							if (stack.Count == 0)
								continue;
							// A closer that mismatches the top but whose counterpart is on the
							// stack pops down to it. In "( { [ } )" from '(', '}' pops '[', then
							// pops '{', and ')' matches. In "( [ )" the '[' stays on the stack and
							// ')' still matches the start bracket.
							if (!Lexer2.BracketsMatch(ch, stack.Peek()))
							{
								char counterpart = Lexer2.GetMatchingBracket(ch);
								if (stack.Contains(counterpart))
								{
									while (stack.Count > 0 && !Lexer2.BracketsMatch(ch, stack.Peek()))
										stack.Pop();
								}
							}
							if (stack.Count > 0 && Lexer2.BracketsMatch(ch, stack.Peek()))
							{
								stack.Pop();
								continue;
							}
							if (Lexer2.BracketsMatch(ch, bracket))
								return token.GetRange();
						}
					}
				}
			}
		}
		// An empty range means no match. It is still added to the ScopeInfo next to the original
		// token.
		return default(SourceRange);
	}

	/// <summary>
	/// Throws when the caret has no overridable base-class methods; Submit catches this and falls
	/// back to general completion.
	/// </summary>
	private static SemanticTokenSet DoParseOverridableMethods(SourceParseRequest.Core core, EditorContext file)
	{
		var chainInfo = file.GetOverridableMethods(core.Context.Caret);
		if (chainInfo.Overrides == null || chainInfo.Overrides.Length == 0)
			throw new Exception("Could not find any overridable methods in base classes");
		return new MethodOverrideCompletionProvider(file, chainInfo, core.Context.Caret);
	}

	/// <summary>
	/// Builds include-path completion from the text before the caret. For `#include &lt;sys/ty` the
	/// delimiter is at 9, the prefix "sys/ty" has its last slash at 3, so the prefix becomes "sys"
	/// and the insertion position becomes 14, just after the slash.
	/// </summary>
	private static SemanticTokenSet DoParseIncludeDirectivePath(SourceParseRequest.Core coreRequest, EditorContext file)
	{
		string str = ((ITextSource)coreRequest.Editor).TextInRange(SourceRange.MakeSingleLine(coreRequest.Context.Caret.Line, 0, coreRequest.Context.Caret.CharOffset), true);

		int quotePos = str.LastIndexOfAny(new[] { '<', '"' });
		int pos = coreRequest.Context.Caret.CharOffset;
		string prefix = "";
		string driveLetter = null;
		bool useQuotes = false;
		if (quotePos != -1)
		{
			if (str[quotePos] == '"')
				useQuotes = true;
			prefix = str.Substring(quotePos + 1);
			pos = quotePos + 1;
			// A slash at position 0 or no slash leaves the prefix empty and the insertion point
			// just after the delimiter.
			int offset = prefix.LastIndexOfAny(new[] { '\\', '/' });
			if (offset > 0)
			{
				pos += offset + 1;
				prefix = prefix.Substring(0, offset);
			}
			else
				prefix = "";

			// The length check keeps the index valid. For `#include "C:/x` the position ends at 13
			// and driveLetter becomes "C:/", which replaces the include directories and prefix in
			// the search.
			if (str.Length >= quotePos + 3 && str[quotePos + 2] == ':')
				driveLetter = str.Substring(quotePos + 1, pos - quotePos - 1);
		}

		var paths = file.GetIncludeDirectories();
		if (paths != null)
			file.Logger.Log(string.Format("Found {0} include paths for {1}", paths.Length, file.FilePath), Constants.Info);

		List<IncludePathCompletion.IncludeItem> suggestions;
		using (file.Logger.BeginOperation(string.Format("Searching for files in {0} include directories, subdir = {1}", paths?.Length ?? 0, prefix), -1, ScopeOptions.Default))
		{
			// The quoted form adds the current file's directory as an extra search root, taken as
			// the Unix-style parent for Unix paths; the angle form passes null.
			if (driveLetter != null)
				suggestions = IncludePathCompletion.CollectItems(file.CodeSense.RemoteFileAccessor, null, null, file.CodeSense.Host, driveLetter);
			else
				suggestions = IncludePathCompletion.CollectItems(file.CodeSense.RemoteFileAccessor, paths, prefix, file.CodeSense.Host, useQuotes ? PathUtilities2.IsUnixPath(file.FilePath)
					? PathUtil2.ParentDirectory(file.FilePath)
					: Path.GetDirectoryName(file.FilePath) : null);

			file.Logger.Log(string.Format("Found {0} include files", suggestions.Count), Constants.Info);
		}

		// ".." is always appended after the collected items, so navigation upward is offered even
		// when nothing was found.
		suggestions.Add(new IncludePathCompletion.IncludeItem(null, "..", true, false, false));
		return new HeaderFileCompletionProvider(file, suggestions, useQuotes, coreRequest.Context.Caret.Line, pos, file.CodeSense.languageExtension?.HeaderProvider?.GetSuggestedHeaderFiles(file.FilePath, driveLetter ?? prefix));
	}

	/// <summary>
	/// Accepts every Core request type; AdvancedQuickInfoRequest only while
	/// ReplaceQuickInfoTooltips is on; any other type is refused.
	/// </summary>
	public bool SupportsType<T>()
	{
		if (typeof(SourceParseRequest.Core).IsAssignableFrom(typeof(T)))
			return true;
		return typeof(T) == typeof(AdvancedQuickInfoRequest) && Host.Settings.CodeJumps.ReplaceQuickInfoTooltips;
	}

	/// <summary>
	/// Holds the file and the position that completion results are anchored to; every provider
	/// builds its result through CreateParseResult.
	/// </summary>
	private abstract class CompletionProviderBase
	{
		protected readonly EditorContext sourceFile;
		protected readonly SourceCoordinates position;

		protected CompletionProviderBase(EditorContext file, int line, int caretPos) : this(file, new SourceCoordinates(line, caretPos))
		{
		}

		protected CompletionProviderBase(EditorContext file, SourceCoordinates location)
		{
			sourceFile = file;
			position = location;
		}

		/// <summary>
		/// When no preview generator is given, the host creates one.
		/// </summary>
		protected CompletionResult CreateParseResult(ISuggestionSource items, ICompletionInserter inserter, IPreviewGenerator preview = null, TriggerState commit = default(TriggerState))
		{
			return new CompletionResult(items, position, inserter, preview ?? sourceFile.CodeSense.Host.CreatePreviewGenerator(), sourceFile.Logger, commit);
		}
	}

	/// <summary>
	/// Holds the suggestion set produced at request time and turns it into a completion result with
	/// snippets and gesture-specific entries added.
	/// </summary>
	private class SuggestionListProvider : CompletionProviderBase, SemanticTokenSet
	{
		private CompletionResultSet suggestions;
		private readonly EditGesture gesture;
		private readonly DateTime timestamp;
		private readonly bool isDelayed;

		public SuggestionListProvider(EditorContext file, CompletionResultSet suggestions, int line, int caretPos, EditGesture gesture, DateTime timestamp, bool isDelayed) : base(file, line, caretPos)
		{
			this.suggestions = suggestions;
			this.gesture = gesture;
			this.timestamp = timestamp;
			this.isDelayed = isDelayed;
		}

		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location)
		{
			if (suggestions == null)
				throw new Exception("Missing suggestion collection");
			CompletionResultSet filteredList = suggestions;
			// Snippets starting with '#' are left out here (KeywordCompletionProvider handles
			// those); a failure while merging is logged and the unmerged list is used.
			if (sourceFile.CodeSense.Host.Settings.CodeCompletion.EnableCodeSnippets && suggestions.Metadata.MergeSnippets)
			{
				try
				{
					using (sourceFile.Logger.BeginOperation("Merging code snippets into suggestion list", -1, ScopeOptions.Default))
					{
						var snippets = sourceFile.CodeSense.Host.Services.GetCodeSnippetList().Where(s => !s.Text.StartsWith("#")).ToList();
						if (snippets.Count > 0)
							filteredList = new CompletionResultSet(filteredList, snippets);
					}
				}
				catch (Exception e)
				{
					sourceFile.Logger.LogException(e, "while trying to merge code snippets with code suggestions", ProbeOptions.None);
				}
			}

			// Gesture-specific replacement suggestions are added as bulb items whose insertion
			// text has trailing '(' characters removed.
			var replacements = CompletionCommitHandler.GetReplacementSuggestions(filteredList, gesture);
			if (!replacements.IsNullOrEmpty())
				filteredList.AddItems(replacements.ArraySelect(r => new CompletionItemBase(r, SpecialCategoryIcon.Bulb) { InsertionText = r.TrimEnd('(') }));

			// The commit handler also serves as the preview generator in the result.
			var inserter = new CompletionCommitHandler(sourceFile, filteredList, gesture, timestamp, isDelayed, position);
			TriggerState commit = default(TriggerState);
			// Only ContextKind Option11 gets a trigger state, mapping "." at the caret to "->" in
			// the buffer.
			if (filteredList.Metadata.ContextKind == CompletionContextKind.Option11)
				commit = new TriggerState
				{
					CaretChar = ".",
					BufferChar = "->"
				};

			return CreateParseResult(filteredList, inserter, inserter, commit);
		}
	}

	/// <summary>
	/// Include-path completion over the collected files plus any headers suggested by the language
	/// extension.
	/// </summary>
	private class HeaderFileCompletionProvider : CompletionProviderBase, SemanticTokenSet
	{
		private List<IncludePathCompletion.IncludeItem> items;
		private bool useQuotes;

		public HeaderFileCompletionProvider(EditorContext file, List<IncludePathCompletion.IncludeItem> suggestions, bool useQuotes,
								 int line, int caretPos, SuggestedHeaderFile[] suggestedHeaders) : base(file, line, caretPos)
		{
			items = suggestions;
			// When suggested headers exist, every collected item has its flag cleared, and the
			// suggested headers are inserted at the front.
			if (suggestedHeaders != null)
			{
				foreach (var item in items)
					item.ClearFlag();
				items.InsertRange(0, suggestedHeaders.Select(h => new IncludePathCompletion.IncludeItem(h.FullPath, h.Name, false, false, true)));
			}
			this.useQuotes = useQuotes;
		}

		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location)
		{
			return CreateParseResult(new AutoSortedSuggestionList(items.ToArray()), new IncludePathCompletion(sourceFile, useQuotes), null, default(TriggerState));
		}
	}

	private class MethodOverrideCompletionProvider : CompletionProviderBase, SemanticTokenSet
	{
		private ParsedOverridableMethodHierarchy methods;

		public MethodOverrideCompletionProvider(EditorContext file, ParsedOverridableMethodHierarchy methods, SourceCoordinates location) : base(file, location)
		{
			this.methods = methods;
		}

		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location)
		{
			// Overrides are sorted by name, with a null name treated as empty.
			var items = methods.Overrides.OrderBy(m => m.Name ?? "").ArraySelect(m => new OverridableMethodSignatureCodeModelGenerator.MethodItem(m));
			return CreateParseResult(new AutoSortedSuggestionList(items), new OverridableMethodSignatureCodeModelGenerator(sourceFile, methods), null, default(TriggerState));
		}
	}

	/// <summary>
	/// Offers preprocessor directive keywords, merged with '#' snippets when code snippets are
	/// enabled.
	/// </summary>
	private class KeywordCompletionProvider : CompletionProviderBase, SemanticTokenSet
	{
		private IEnumerable<string> keywords;

		public KeywordCompletionProvider(EditorContext file, int line, int caretPos, IEnumerable<string> keywords) : base(file, line, caretPos)
		{
			this.keywords = keywords;
		}

		/// <summary>
		/// Words whose second character is '_' sort after the others, e.g. "a_b" sorts after "zz";
		/// otherwise, and for words shorter than two characters, the order is invariant and
		/// case-insensitive.
		/// </summary>
		private static int CompareKeywords(string x, string y)
		{
			if (x.Length >= 2 && y.Length >= 2)
			{
				bool xHasUnderscore = x[1] == '_';
				bool yHasUnderscore = y[1] == '_';
				if (xHasUnderscore != yHasUnderscore)
					return xHasUnderscore ? 1 : -1;
			}
			return StringComparer.InvariantCultureIgnoreCase.Compare(x, y);
		}

		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location)
		{
			var sortedKeywords = new List<string>(keywords);
			sortedKeywords.Sort(CompareKeywords);
			var items = new List<ILimitBase>();
			if (sourceFile.CodeSense.Host.Settings.CodeCompletion.EnableCodeSnippets)
			{
				// Both lists are sorted with CompareKeywords and merged in one pass; when a
				// snippet's text exactly equals a keyword, only the snippet is kept.
				var snippets = sourceFile.CodeSense.Host.Services.GetCodeSnippetList().Where(s => s.Text.StartsWith("#")).ToList();
				snippets.Sort((x, y) => CompareKeywords(x.Text, y.Text));
				int snippetIndex = 0;
				int keywordIndex = 0;
				while (snippetIndex < snippets.Count && keywordIndex < sortedKeywords.Count)
				{
					if (snippets[snippetIndex].Text == sortedKeywords[keywordIndex])
					{
						items.Add(snippets[snippetIndex++]);
						keywordIndex++;
					}
					else if (CompareKeywords(snippets[snippetIndex].Text, sortedKeywords[keywordIndex]) < 0)
						items.Add(snippets[snippetIndex++]);
					else
						items.Add(new CompletionItemBase(sortedKeywords[keywordIndex++], PowerState.On));
				}
				for (; snippetIndex < snippets.Count; snippetIndex++)
					items.Add(snippets[snippetIndex]);
				for (; keywordIndex < sortedKeywords.Count; keywordIndex++)
					items.Add(new CompletionItemBase(sortedKeywords[keywordIndex], PowerState.On));
			}
			else
			{
				foreach (var keyword in sortedKeywords)
					items.Add(new CompletionItemBase(keyword, PowerState.On));
			}

			// PreserveOrder keeps the merged order instead of re-sorting it.
			return CreateParseResult(new AutoSortedSuggestionList(items) { PreserveOrder = true }, new PreprocessorCommitRules(), null, default(TriggerState));
		}

		private class PreprocessorCommitRules : TabKeyHandler
		{
			/// <summary>
			/// A space typed right after a lone '#' does not commit, so text such as "# " can be
			/// typed.
			/// </summary>
			public override bool? IsCommitChar(string lineText, int length, char ch)
			{
				if (lineText?.TrimEnd(' ') == "#" && ch == ' ')
				{
					return false;
				}
				return base.IsCommitChar(lineText, length, ch);
			}

			protected override void ProcessCharacter(CompletionSession2 context, ILimitBase item, ref bool handled, ref bool cont)
			{
				var text = item.Text;
				// Unless the commit character is a space, "#endif" and "#else" are inserted as
				// they are (Enter sets cont), and every other directive gets a trailing space.
				cont = false;
				if (context.CommitChar != ' ')
				{
					if (text == "#endif" || text == "#else")
					{
						if (context.CommitChar == '\r')
							cont = true;
					}
					else
						text += " ";
				}

				var range = SourceRangeExtensions.GetRangeAt(context.TextBuffer, context.TextBuffer.Coordinates, RangeOptions.Preprocessor);
				// An empty range at the caret is widened back to the last '#' before it on the
				// line, so the inserted directive replaces the typed '#'.
				if (range.InclusiveStart.CharOffset == range.ExclusiveEnd.CharOffset)
				{
					var prefix = context.TextBuffer.TextInRange(SourceRange.MakeSingleLine(range.InclusiveStart.Line, 0, range.InclusiveStart.CharOffset), true).LastIndexOf('#');
					if (prefix != -1)
					{
						var orig = range.InclusiveStart;
						range = new SourceRange(orig.WithCharOffset(prefix), range.ExclusiveEnd);
					}
				}
				else
				{
					// When the existing word does not begin with '#', leading '#' characters are
					// removed from the inserted text.
					var existing = context.TextBuffer.TextInRange(SourceRange.MakeSingleLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset), true);
					if (existing != null && !existing.StartsWith("#"))
						text = text.TrimStart('#');
				}

				// After replacing the range, the caret moves to the end of the inserted text, and
				// items that implement ISuggestionCommit get a commit call with the line up to the
				// caret.
				context.TextBuffer.ReplaceTextInRange(SourceRange.MakeSingleLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset), text);
				var newPos = new SourceCoordinates(range.InclusiveStart.Line, range.InclusiveStart.CharOffset + text.Length);
				context.TextBuffer.Coordinates = newPos;
				handled = true;
				if (item is ISuggestionCommit pcs)
					pcs.Commit(context, SourceRange.MakeSingleLine(newPos.Line, 0, newPos.CharOffset));
			}
		}
	}

	/// <summary>
	/// Presents the collected goto labels as snippet-style items committed with the default Tab
	/// handling.
	/// </summary>
	private class SnippetCompletionProvider : CompletionProviderBase, SemanticTokenSet
	{
		private string[] labels;

		public SnippetCompletionProvider(EditorContext file, int line, int caretPos, string[] labels) : base(file, line, caretPos)
		{
			this.labels = labels;
		}

		public CompletionResult GetResult(TextDocument2 document, SourceCoordinates location)
		{
			var list = new AutoSortedSuggestionList(labels, SpecialCategoryIcon.Snippet);
			return CreateParseResult(list, new TabKeyHandler(), null, default(TriggerState));
		}
	}

	/// <summary>
	/// Go-to result for an include directive: the resolved file with a default range.
	/// </summary>
	private class FixedTextGoToProvider : IGoToProvider
	{
		private readonly string _includePath;

		public FixedTextGoToProvider(string path)
		{
			_includePath = path;
		}

		public GoToOutcome GetDefinition(IGoToRequest context)
		{
			return new GoToOutcome(_includePath, default(SourceRange), null);
		}
	}

	/// <summary>
	/// Reports parse results when asked, acquiring the file's current parse result again rather
	/// than keeping one.
	/// </summary>
	private class OutlineReporter : ICheckResult, IOutlineSource
	{
		private EditorContext file;
		private readonly ISemanticOutline outline;

		public OutlineReporter(EditorContext file, ISemanticOutline outline)
		{
			this.file = file;
			this.outline = outline;
		}

		public ISemanticOutline Request => outline;

		/// <summary>
		/// Returns null when there is no parse result, when the file was disposed, or on any
		/// exception.
		/// </summary>
		public ProjectInfo2 Report(IAccessRequest request)
		{
			try
			{
				using (var handle = file.AcquireParseResult(false, false))
				{
					if (handle?.Target == null)
						return null;

					var result = new ProjectInfo2 { Sections = handle.Target.Owner.SectionList, Name = file.CodeSense.ProjectPath, IsEnabled = true };
					if (request.Buffer != null)
					{
						try
						{
							// Content-tracker update failures are ignored; entries and outline
							// nodes are still collected.
							if (file.IsDisposed)
								return null;
							file.ContentTracker.Update(request.Buffer, request.Buffer.Version);
						}
						catch
						{
						}
						result.Entries = handle.Target.Owner.GetEntries(file, request.Buffer);
						// When outlining is disabled, References is left unset; otherwise a
						// missing node list becomes an empty array.
						if (!file.CodeSense.Host.Settings.Other.DisableOutlining)
							result.References = handle.Target.Owner.GetOutlineNodes()?.ToArray() ?? new OutlineNode[0];
					}
					// The outline listener is notified even when the request has no buffer.
					file.OutlineListener?.OnOutlineUpdated(handle.Target.Owner);
					return result;
				}
			}
			catch (Exception ex)
			{
				file.Logger.LogException(ex, "while trying to report parse results to VS", ProbeOptions.None);
				return null;
			}
		}
	}

	/// <summary>
	/// Exposes the evaluation context built by Analyze as the editor host state.
	/// </summary>
	private class ExpressionInfo : EditorContracts.IEditorHost
	{
		private ExpressionEvaluationContext context;

		public ExpressionInfo(ExpressionEvaluationContext context)
		{
			this.context = context;
		}

		public IEditorHostState State => context;
	}

	/// <summary>
	/// Tooltip for one token. The offset and length come from the span on its single line, e.g.
	/// start 4 and end 9 give length 5.
	/// </summary>
	private class DataTipInfo : ISourceLocator, AdvancedQuickInfoResult
	{
		private readonly ProjectCodeSense codeSense;
		public readonly TooltipBuilder.TooltipResult tooltip;
		public readonly SourceRange span;
		public readonly SymbolId entity;
		private readonly int startOffset;
		private readonly int length;

		public DataTipInfo(ProjectCodeSense codeSense, TooltipBuilder.TooltipResult tooltip, SourceRange span, SymbolId entity)
		{
			this.codeSense = codeSense;
			this.tooltip = tooltip;
			this.span = span;
			this.entity = entity;
			startOffset = span.InclusiveStart.CharOffset;
			length = span.ExclusiveEnd.CharOffset - span.InclusiveStart.CharOffset;
		}

		public int StartOffset => startOffset;

		public int Length => length;

		public object GetValue()
		{
			object value = codeSense.Host.CodeJumps.ToDisplayText(tooltip);
			// With a valid symbol and code jumps not suspended, a popup is created, using the
			// symbol's text when there is no display text; otherwise the display text itself is
			// returned.
			if (entity.IsValid && !codeSense.Host.CodeJumpsSuspended)
				return codeSense.Host.CodeJumps.CreatePopup(codeSense, entity, value ?? entity.ToString());
			return value;
		}

		public KeyValuePair<string, SourceRange> LocateSource(IPositionProvider query)
		{
			return new KeyValuePair<string, SourceRange>(tooltip?.ToString(), span);
		}
	}

	private class MethodTipInfo : MethodTipBase, OutlineInfo
	{
		private readonly EditorContext file;

		public MethodTipInfo(SymbolQuery query, string text, SourceCoordinates location, EditorContext file) : base(query, text, location)
		{
			this.file = file;
		}

		/// <summary>
		/// Builds a new view for each signature on every read, parsing its doc comment unless the
		/// verbosity is the default value.
		/// </summary>
		public MethodSignatureView[] Parameters
		{
			get
			{
				if (Signatures == null)
					return null;
				var result = new MethodSignatureView[Signatures.Length];
				for (int i = 0; i < Signatures.Length; i++)
				{
					DocComment comment = null;
					string documentation = null;
					var verbosity = file.CodeSense.Host.Settings.ArgumentHints.CommentVerbosityLevel;
					if (verbosity != default(CppLanguageServiceSettings.CommentVerbosityLevel))
					{
						try
						{
							using (file.Logger.BeginOperation("Parsing function comments for " + Signatures[i].Name, -1, ScopeOptions.Default))
							{
								comment = DocCommentParser.Parse(Signatures[i].Comment);
								if (comment != null)
								{
									switch (file.CodeSense.Host.Settings.ArgumentHints.CommentVerbosityLevel)
									{
										case CppLanguageServiceSettings.CommentVerbosityLevel.Brief:
											documentation = comment.Brief;
											break;
										case CppLanguageServiceSettings.CommentVerbosityLevel.Extended:
											// Extended joins Brief, NonRequired and Returns; Trim
											// removes the separators when parts are empty.
											documentation = (comment.Brief + "\n\n" + comment.NonRequired + "\n" + comment.Returns).Trim();
											break;
										case CppLanguageServiceSettings.CommentVerbosityLevel.Full:
											documentation = comment.RawText;
											break;
									}
								}
							}
						}
						catch (Exception ex)
						{
							file.Logger.LogException(ex, "while trying to parse function comments for " + Signatures[i].Name, ProbeOptions.None);
						}
					}

					// Text joins the return type and name with a space, e.g. "int" and "foo" give
					// "int foo".
					result[i] = new MethodSignatureView
					{
						Text = string.Join(" ", new[] { Signatures[i].ReturnType, Signatures[i].Name }),
						Flags = Signatures[i].Attributes,
						Parameters = new MethodSignatureView.ParameterView[Signatures[i].Parameters.Length],
						Documentation = documentation
					};
					for (int j = 0; j < Signatures[i].Parameters.Length; j++)
					{
						result[i].Parameters[j] = new MethodSignatureView.ParameterView { Name = Signatures[i].Parameters[j].Name, Type = Signatures[i].Parameters[j].Type };
						// Parameter documentation is looked up by parameter name in the parsed
						// comment.
						if (comment != null && comment.Params != null && Signatures[i].Parameters[j].Name != null)
							comment.Params.TryGetValue(Signatures[i].Parameters[j].Name, out result[i].Parameters[j].Documentation);
					}
				}
				return result;
			}
		}

		public int ActiveParameterIndex => CurrentIndex;

		/// <summary>
		/// Any exception from MatchArgument is reported as no match.
		/// </summary>
		public bool TryMatchArgument(int line, int column, string text)
		{
			try
			{
				return MatchArgument(line, column, text, null);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Angle-bracket calls report '&lt;' and '&gt;' as their brackets; all others report
		/// parentheses.
		/// </summary>
		public BracketInfo Brackets => new BracketInfo
		{
			Position = new SourceCoordinates { Line = OpenBracket.Line, CharOffset = OpenBracket.Offset },
			Open = BracketKind == BracketType.Angle ? '<' : '(',
			Close = BracketKind == BracketType.Angle ? '>' : ')'
		};
	}

	/// <summary>
	/// Implements IAccessContext with an empty Dispose, so disposing it releases nothing.
	/// </summary>
	private class NoOpDisposable : IAccessContext, IDisposable
	{
		private EditorContext file;

		public NoOpDisposable(EditorContext file)
		{
			this.file = file;
		}

		public void Dispose()
		{
		}
	}
}
