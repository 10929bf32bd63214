using MeldeTia.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ZalmeZa.Editor.Interfaces
{
    public struct EditingParameters
    {
        [SettingsSection]
        public SimpleIndentationSettings Indentation;
        public LineEndingMode DefaultLineEnding;
        public static readonly EditingParameters Default = new EditingParameters(4, true);

        public EditingParameters(int tabWidth, bool insertTabs)
        {
            Indentation = new SimpleIndentationSettings(tabWidth, insertTabs);
            DefaultLineEnding = LineEndingMode.PlatformDefault;
        }

        public int GetExpandedTabSize(int column)
        {
            return TabStopMath.TabsUntilNextMode(column, Indentation.IndentSize);
        }

        public int CharOffsetToColumn(string lineText, int offset)
        {
            int col = 0;
            for (int i = 0; i < Math.Min(lineText.Length, offset); i++)
                if (lineText[i] == '\t')
                    col += TabStopMath.TabsUntilNextMode(col, Indentation.IndentSize);
                else
                    col++;
            return col;
        }

        public string DoUpdateIndent(string indent, bool decrease)
        {
            if (decrease)
            {
                if (indent.EndsWith("\t"))
                    return indent.Substring(0, indent.Length - 1);

                int col = CharOffsetToColumn(indent, indent.Length);
                if (col % Indentation.IndentSize != 0)
                    col -= col % Indentation.IndentSize;
                else
                    col -= Indentation.IndentSize;

                if (col >= 0)
                    indent = CropIndentToColumn(indent, col);
                return indent;
            }
            else
            {
                if (!Indentation.InsertTabs)
                {
                    string pad = new string(' ', GetExpandedTabSizeAtOffset(indent, indent.Length));
                    return indent + pad;
                }

                return indent + "\t";
            }
        }

        string CropIndentToColumn(string indent, int col)
        {
            int pos = 0;
            for (int i = 0; i < indent.Length; i++)
            {
                int size;
                if (indent[i] == '\t')
                    size = TabStopMath.TabsUntilNextMode(pos, Indentation.IndentSize);
                else
                    size = 1;

                if (pos + size > col)
                {
                    indent = indent.Substring(0, i);
                    if (pos < col)
                        indent += new string(' ', col - pos);
                    return indent;
                }

                pos += size;
            }

            return indent;
        }

        public int GetExpandedTabSizeAtOffset(string lineText, int offset)
        {
            return GetExpandedTabSize(CharOffsetToColumn(lineText, offset));
        }

        public void ComputeTabsToSpacesConversion(int lineNumber, string line, List<TextReplacement> result)
        {
            int? lastCharPos = null;
            for (int i = line.Length - 1; i >= 0; i--)
            {
                if (line[i] == '\t')
                {
                    if (lastCharPos == null)
                        lastCharPos = i;
                    continue;
                }

                if (lastCharPos != null)
                {
                    int wideCharCount = lastCharPos.Value - i;
                    int tabSize = GetExpandedTabSizeAtOffset(line, i + 1);

                    result.Add(new TextReplacement(
                        ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(lineNumber, i + 1, i + 1 + wideCharCount),
                        new string(' ', tabSize + (wideCharCount-1) * Indentation.IndentSize),
                        EditKind.Formatting));
                    lastCharPos = null;
                }
            }

            if (lastCharPos != null)
            {
                int wideCharCount = lastCharPos.Value + 1;

                int tabSize = GetExpandedTabSizeAtOffset(line, 0);
                result.Add(new TextReplacement(
                    ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(lineNumber, 0, wideCharCount),
                    new string(' ', tabSize + (wideCharCount-1) * Indentation.IndentSize),
                    EditKind.Formatting));
            }
        }

        public string ConvertTabsToSpaces(string line)
        {
            List<TextReplacement> modifications = new List<TextReplacement>();
            ComputeTabsToSpacesConversion(0, line, modifications);

            foreach (var mod in modifications)
                line = line.Substring(0, mod.RangeToReplace.InclusiveStart.CharOffset) + mod.NewText + line.Substring(mod.RangeToReplace.ExclusiveEnd.CharOffset);
            return line;
        }

        public void ComputeSpacesToTabsConversion(int lineNumber, string line, List<TextReplacement> result)
        {
            if (Indentation.IndentSize <= 0)
                return;

            int i;
            for (i = 0; i < line.Length && line[i] == ' '; i++)
            { }

            if (i >= Indentation.IndentSize)
            {
                int tabCount = i / Indentation.IndentSize;
                result.Add(new TextReplacement(
                    ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(lineNumber, 0, tabCount * Indentation.IndentSize),
                    new string('\t', tabCount),
                    EditKind.Formatting));
            }
        }
    }

    [ConfigurationGroup("Editor")]
    public class CommonEditorParameters
    {
        [SettingsSection]
        public EditingParameters Editing = EditingParameters.Default;
    }
}
