/*
 * Keeps a clang-format configuration file in step with the editor's indentation settings and the
 * C++ language service's brace and newline formatting. SynchronizeSettings condenses both inputs
 * into a ClangFormatOptions value and returns early when it equals the previous one. Otherwise it
 * loads the file or a short template and parses it into entries keyed case-insensitively by name.
 * ApplyOptions then adds or overwrites the keys it manages, and the difference between the parsed
 * file and the updated entries becomes line edits on the loaded text. The previous snapshot in
 * _LastValue is the only state carried between calls, and exceptions are logged, not rethrown.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.Win32;
using MeldeTia.Tools;

internal class ClangFormatSettingsSynchronizer : CppLanguageService.CppLanguageServiceObject.IClangFormatSettingsSynchronizer
{
	/// <summary>
	/// Starts as default(ClangFormatOptions) and is replaced before the file is read or written, so
	/// after a failed read or write the equality check skips the same settings until one of them
	/// changes.
	/// </summary>
	private ClangFormatOptions _LastValue;
	private readonly string _TargetPath;

	public string SettingsFile => _TargetPath;

	public ClangFormatSettingsSynchronizer(string targetPath)
	{
		_TargetPath = targetPath;
	}

	public void SynchronizeSettings(EditorPreferences bspSettings, CppProjectEngine.Settings.CppLanguageServiceSettings langSettings)
	{
		try
		{
			ClangFormatOptions clangFormatSettings = new ClangFormatOptions(bspSettings, langSettings);
			// ClangFormatOptions does not override Equals, so the struct's default equality
			// compares it field by field, including the nested NewLineOptions; any differing field
			// leads on to the file update.
			if (clangFormatSettings.Equals(_LastValue))
			{
				return;
			}

			_LastValue = clangFormatSettings;
			System.Collections.Generic.List<string> list;
			if (System.IO.File.Exists(_TargetPath))
			{
				list = System.IO.File.ReadAllLines(_TargetPath).ToList();
			}
			else
			{
				// With no file yet, the text starts as a comment header followed by the YAML
				// document start and end markers, so the parser sees an empty document.
				list = new string[3] { "#Generated from Visual Studio settings", "---", "..." }.ToList();
			}

			ClangFormatConfig configFile = new ClangFormatConfig(list.ToArray());
			ClangFormatSettingsDocument group = configFile.ToDocument();
			// Names are compared ignoring case, so a file key spelled "tabwidth" and the
			// "TabWidth" set by ApplyOptions land on the same entry instead of producing two.
			System.Collections.Generic.Dictionary<string, ClangFormatSettingsDocument.Entry> dictionary = group.c.ToOverridingDictionary((ClangFormatSettingsDocument.Entry e) => e.c,
				System.StringComparer.InvariantCultureIgnoreCase);
			clangFormatSettings.ApplyOptions(dictionary);
			// The default style is added only when the file names no BasedOnStyle; ColumnLimit 0
			// then tells clang-format not to enforce a line length. A file that already has a
			// BasedOnStyle keeps whatever ColumnLimit it had.
			if (!dictionary.ContainsKey("BasedOnStyle"))
			{
				dictionary["BasedOnStyle"] = new ClangFormatSettingsDocument.Entry.Scalar("BasedOnStyle", "llvm");
				dictionary["ColumnLimit"] = new ClangFormatSettingsDocument.Entry.Scalar("ColumnLimit", "0");
			}

			// Top-level entries are ordered by lower-cased name, for example BasedOnStyle,
			// BraceWrapping, BreakBeforeBraces, ColumnLimit, ConstructorInitializerIndentWidth,
			// ContinuationIndentWidth, since "bra" sorts before "bre" and "cons" before "cont".
			group.c = dictionary.Values.OrderBy((ClangFormatSettingsDocument.Entry v) => v.c.ToLower()).ToList();
			ClangFormatConfig.Issue[] issues = configFile.Compare(group);
			if (issues.Length != 0)
			{
				// Edits are applied from the highest line index down, so every index refers to the
				// original line numbering. Applying them in ascending order would shift later
				// indexes after each insert or remove. Reverse runs before the stable sort, so
				// edits on the same line with the same Priority run in the reverse of the
				// order Compare returned them.
				ClangFormatConfig.Issue[] edits = Enumerable.Reverse(issues).OrderByDescending((ClangFormatConfig.Issue l) => l.Line)
					.ThenBy((ClangFormatConfig.Issue l) => l.Priority)
					.ToArray();
				// Tracks the last removed index, so that several Missing (remove) edits aimed at one line
				// delete it only once. Without this, a second RemoveAt would delete the
				// neighbouring line.
				int lastRemovedLine = -1;
				foreach (ClangFormatConfig.Issue edit in edits)
				{
					switch (edit.Kind)
					{
					case ClangFormatConfig.ChangeKind.Missing:
						if (lastRemovedLine != edit.Line)
						{
							list.RemoveAt(edit.Line);
							lastRemovedLine = edit.Line;
						}

						break;
					case ClangFormatConfig.ChangeKind.Changed:
						list[edit.Line] = edit.Text;
						break;
					case ClangFormatConfig.ChangeKind.Unchanged:
						// An insertion (Unchanged) places the new line at index + 1. Edits run from high to low
						// index, so lines inserted this way do not move any edit still waiting to
						// be applied.
						list.Insert(edit.Line + 1, edit.Text);
						break;
					}
				}

				// The file is rewritten only when Compare produced edits. Otherwise an existing
				// file is left untouched.
				System.IO.File.WriteAllLines(_TargetPath, list.ToArray());
			}
		}
		catch (System.Exception e)
		{ 
			// Failures are logged and not rethrown, so the caller never sees them. When the
			// failure happens after the snapshot was stored, _LastValue keeps the new value.
			Diagnostics2.Log.Error(e,"failed to synchronize clang-format settings");
		}
	}

    public struct ClangFormatOptions
    {
        public readonly EditorPreferences indentation;

        public bool indentBraces;

        public bool indentNamespaceContents;

        public NewLineOptions newLines;

        public ClangFormatOptions(EditorPreferences bspSettings, CppProjectEngine.Settings.CppLanguageServiceSettings languageServiceSettings)
        {
            // Assigning default first gives every field a value, which C# definite assignment
            // requires in a struct constructor before the remaining fields are set one at a time.
            this = default(ClangFormatOptions);
            this.indentation = bspSettings;
            CppEngine.Statements.StatementFormattingSettings formatting = languageServiceSettings.Formatting;
            indentBraces = formatting.Indentation.IndentBraces;
            indentNamespaceContents = formatting.Indentation.IndentNamespaceContents;
            newLines = new NewLineOptions
            {
                controlBlocks = GetBraceWrappingSetting(formatting.NewLines.ControlBlocks),
                types = GetBraceWrappingSetting(formatting.NewLines.Types),
                namespaces = GetBraceWrappingSetting(formatting.NewLines.Namespaces),
                functions = GetBraceWrappingSetting(formatting.NewLines.Functions),
                elseOnNewLine = formatting.NewLines.Else,
                catchOnNewLine = formatting.NewLines.Catch
            };
        }

        /// <summary>
        /// Remove maps to false and Add maps to true. Any other mode maps to null, which Set(bool?)
        /// treats as "true" only when the file does not already have that key.
        /// </summary>
        private static bool? GetBraceWrappingSetting(CppEngine.Statements.StatementFormattingSettings.NewLineMode mode)
        {
            if (mode != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
            {
                if (mode == CppEngine.Statements.StatementFormattingSettings.NewLineMode.Add)
                {
                    return true;
                }
            }
            else
            {
                return false;
            }

            return null;
        }

        public void ApplyOptions(System.Collections.Generic.Dictionary<string, ClangFormatSettingsDocument.Entry> dictionary)
        {
            // TabWidth comes from TabSize, while the three indent widths all come from IndentSize.
            // With TabSize 4 and IndentSize 2, the file gets TabWidth 4 and IndentWidth,
            // ContinuationIndentWidth and ConstructorInitializerIndentWidth 2.
            Set(dictionary, "TabWidth", indentation.TabSize.ToString());
            Set(dictionary, "ConstructorInitializerIndentWidth", indentation.IndentSize.ToString());
            Set(dictionary, "ContinuationIndentWidth", indentation.IndentSize.ToString());
            Set(dictionary, "IndentWidth", indentation.IndentSize.ToString());
            Set(dictionary, "UseTab", indentation.InsertTabs ? "Always" : "Never");
            Set(dictionary, "NamespaceIndentation", indentNamespaceContents ? "All" : "None");
            // With force set, Set leaves an existing scalar untouched and only adds the key when
            // it is missing. A file that already has a BreakBeforeBraces value keeps it, and a new
            // file gets "Custom".
            Set(dictionary, "BreakBeforeBraces", "Custom", force: true);
            ClangFormatSettingsDocument.Entry value;
            ClangFormatSettingsDocument.Entry.Mapping braceWrapping;
            // An existing BraceWrapping that is a mapping is edited in place; a missing one, or
            // one that is not a mapping, is replaced by a new empty mapping.
            if (dictionary.TryGetValue("BraceWrapping", out value) && value is ClangFormatSettingsDocument.Entry.Mapping sub)
            {
                braceWrapping = sub;
            }
            else
            {
                braceWrapping = new ClangFormatSettingsDocument.Entry.Mapping { c = "BraceWrapping", b = new ClangFormatSettingsDocument.Entry[0] };
                dictionary["BraceWrapping"] = braceWrapping;
            }
            System.Collections.Generic.Dictionary<string, ClangFormatSettingsDocument.Entry> dictionary2 = braceWrapping.b.ToOverridingDictionary((ClangFormatSettingsDocument.Entry e) => e.c,
				System.StringComparer.InvariantCultureIgnoreCase);
            Set(dictionary2, "AfterControlStatement", newLines.controlBlocks);
            Set(dictionary2, "AfterClass", newLines.types);
            Set(dictionary2, "AfterEnum", newLines.types);
            Set(dictionary2, "AfterStruct", newLines.types);
            Set(dictionary2, "AfterUnion", newLines.types);
            Set(dictionary2, "AfterNamespace", newLines.namespaces);
            Set(dictionary2, "AfterFunction", newLines.functions);
            Set(dictionary2, "BeforeElse", newLines.elseOnNewLine);
            Set(dictionary2, "BeforeCatch", newLines.catchOnNewLine);
            Set(dictionary2, "IndentBraces", indentBraces);
            // The sorted sub-entries are written back into the same mapping object that the outer
            // dictionary holds, so the caller's dictionary sees the change without another
            // assignment.
            braceWrapping.b = dictionary2.Values.OrderBy((ClangFormatSettingsDocument.Entry v) => v.c.ToLower()).ToArray();
        }

        private void Set(System.Collections.Generic.Dictionary<string, ClangFormatSettingsDocument.Entry> dictionary, string key, bool? boolValue)
        {
            if (!boolValue.HasValue)
            {
                Set(dictionary, key, "true", force: true);
            }
            else
            {
                Set(dictionary, key, boolValue.Value ? "true" : "false");
            }
        }

        private void Set(System.Collections.Generic.Dictionary<string, ClangFormatSettingsDocument.Entry> dictionary, string key, string value, bool force = false)
        {
            // Only a scalar entry is updated in place. Without force it receives the new value, so
            // an existing UseTab of ForIndentation becomes Always when tabs are inserted; with
            // force it is left as is. A missing key, or one holding a non-scalar entry, gets a new
            // scalar either way.
            if (dictionary.TryGetValue(key, out var existing) && existing is ClangFormatSettingsDocument.Entry.Scalar atomic)
            {
                if (!force)
                {
                    atomic.c = value;
                }
            }
            else
            {
                dictionary[key] = new ClangFormatSettingsDocument.Entry.Scalar(key, value);
            }
        }

        /// <summary>
        /// The first four fields come from GetBraceWrappingSetting, where null means neither Add
        /// nor Remove; elseOnNewLine and catchOnNewLine take the Else and Catch settings directly.
        /// </summary>
        public struct NewLineOptions
        {
            public bool? controlBlocks;

            public bool? types;

            public bool? namespaces;

            public bool? functions;

            public bool? elseOnNewLine;

            public bool? catchOnNewLine;
        }
    }
}
