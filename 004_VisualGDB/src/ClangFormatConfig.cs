using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class ClangFormatConfig {
    /// <summary>
    /// Indentation added per nesting level when AddIssues renders reference mappings, and by
    /// MappingEntry.Matches for an empty local mapping.
    /// </summary>
    const string ClangFormatPrefix = "  ";

    /// <summary>
    /// Index of the terminating '...' line, or of the last line when there is none; Compare inserts
    /// missing top-level keys one line above it. Stays -1 only for an empty input array.
    /// </summary>
    readonly int m_EndOfFileLine = -1;
    readonly List<FormatEntry> m_Lines = new List<FormatEntry>();

    public ClangFormatConfig(string[] lines) {
        int idx;
        for (idx = 0; idx < lines.Length; idx++) {
            // Parsing starts on the line after the first '---'; idx ends up pointing there.
            if (lines[idx].Trim() == "---") {
                idx++;
                break;
            }
        }
        // With no marker the whole file is parsed from the top. This branch is also taken when
        // '---' is the very last line, since idx then equals the length too.
        if (idx == lines.Length) {
            Diagnostics2.Log.Info("Warning: clang-format file is missing the '---' line");
            idx = 0;
        }

        // The top level passes a null prefix, so indentation never ends it and parsing runs to the
        // end of the array.
        ParseSubBlock(lines, ref idx, null, m_Lines);

        // The loop does not break, so the last '...' line wins.
        for (idx = 0; idx < lines.Length; idx++) {
            if (lines[idx].Trim() == "...") {
                m_EndOfFileLine = idx;
            }
        }

        // Without '...' the file must end in an empty line, which then serves as the end marker;
        // an empty array skips the throw.
        if (m_EndOfFileLine == -1) {
            if (lines.Length > 0 && lines[lines.Length - 1] != "") {
                throw new Exception("clang-format file does not contain the '...' line or an empty line at the end");
            }
            m_EndOfFileLine = lines.Length - 1;
        }
    }

    /// <summary>
    /// Reads entries from lines[idx] onward into output until a keyed or dashed line is not
    /// indented deeper than parentBlockPrefix, or the array ends. On return idx is that first
    /// non-child line. Lines with neither a colon nor a leading dash, such as blank or comment-only
    /// lines, are skipped without ending the block.
    /// </summary>
    static void ParseSubBlock(string[] lines, ref int idx, string parentBlockPrefix, List<FormatEntry> output) {
        while (idx < lines.Length) {
            string line = lines[idx];
            string fullLine = line;

            // The key/value split looks only at the text before the first '#', even inside quotes;
            // a scalar's value is re-read from fullLine further down.
            int commentPos = line.IndexOf('#');
            if (commentPos >= 0)
                line = line.Substring(0, commentPos);

            int colonPos = line.IndexOf(':');
            bool elementIsListMember = line.Trim().StartsWith("-");
            if (elementIsListMember || colonPos != -1) {
                // The indentation string doubles as the entry's Path and as the prefix its
                // children must extend.
                string normalizedName = Indentation.GetLeadingWhitespace(line);
                if (parentBlockPrefix != null) {
                    // A child needs the parent's indentation plus at least one more character;
                    // with a parent of two spaces, a line indented by two spaces or fewer stops
                    // the block.
                    if (!normalizedName.StartsWith(parentBlockPrefix) || normalizedName.Length <= parentBlockPrefix.Length)
                        break;
                }

                string name;
                string value;
                if (colonPos != -1) {
                    name = line.Substring(0, colonPos).Trim();
                    value = line.Substring(colonPos + 1).Trim();
                } else {
                    name = null;
                    // A bare '- foo' becomes a list item with value foo; spaces, tabs and dashes
                    // are trimmed from both ends.
                    value = line.Trim(' ', '\t', '-');
                }

                // Handles '- Key: value' lines in a list of mappings: the dash marks a list member
                // and is removed from the key.
                if (name?.StartsWith("-") == true) {
                    elementIsListMember = true;
                    name = name.Substring(1).Trim();
                }

                if (name == null) {
                    output.Add(new FormatEntry.ListItemEntry() {
                        Line = idx,
                        Value = value,
                        Path = normalizedName
                    });
                } else if (value == "") {
                    // A key with nothing after the colon opens a nested block.
                    var result = new FormatEntry.MappingEntry() {
                        Line = idx,
                        Key = name,
                        IsListItem = elementIsListMember,
                        Path = normalizedName
                    };
                    // Children are parsed from the next line, with this line's indentation as the
                    // prefix they must extend.
                    idx++;
                    ParseSubBlock(lines, ref idx, normalizedName, result.Children);
                    // ParseSubBlock leaves idx on the first line outside the block; stepping back
                    // one cancels the idx++ at the loop's end, so that line is parsed again at
                    // this level.
                    idx--;
                    output.Add(result);
                } else {
                    var result = new FormatEntry.ScalarEntry() {
                        Line = idx,
                        Key = name,
                        IsListItem = elementIsListMember,
                        Path = normalizedName
                    };
                    // colonPos is still valid in fullLine because comment stripping only cut text
                    // after it.
                    var valueParts = fullLine.Substring(colonPos + 1).Trim();

                    // A '#' starts a trailing comment only outside quotes and right after a space.
                    // Example: 'a#b' # note gives Value 'a#b' and Comment # note.
                    int commentIdx = -1;
                    int numAdjacentSlashes = 0;
                    bool inString = false;
                    for (int i = 0; i < valueParts.Length; i++) {

                        char ch = valueParts[i];
                        // Single and double quotes toggle the same flag; a quote preceded by one
                        // backslash leaves it unchanged, one preceded by two toggles it.
                        if (ch == '\'' || ch == '\"') {
                            if (numAdjacentSlashes % 2 != 1) {
                                inString = !inString;
                            }
                        }
                        if (ch == '\\') {
                            numAdjacentSlashes++;
                        } else {
                            numAdjacentSlashes = 0;
                        }
                        if (!inString && ch == '#' && i > 0 && valueParts[i-1] == ' ') {
                            commentIdx = i;
                            break;
                        }
                    }

                    if (commentIdx == -1) {
                        result.Value = valueParts.Trim();
                    } else {
                        result.Comment = valueParts.Substring(commentIdx).Trim();
                        result.Value = valueParts.Substring(0, commentIdx).Trim();
                    }
                    output.Add(result);
                }
            }
            idx++;
        }
    }

    /// <summary>
    /// List items give null setting entries and are dropped; mappings convert their own children
    /// recursively.
    /// </summary>
    public ClangFormatSettingsDocument ToDocument() {
        return new ClangFormatSettingsDocument() {
            c = m_Lines.Select(l => l.ToSettingEntry()).WhereNotNull().ToList()
        };
    }

    /// <summary>
    /// Matches one block of local entries against the reference entries of the same level. Local
    /// keys absent from the reference, or whose reference entry is of the other kind, go to
    /// ReportMissing; a match removes the reference key, and reference keys still left are rendered
    /// by AddIssues at insertIdx with parentPrefix as indentation.
    /// </summary>
    static void EnsureChildBlockExists(IEnumerable<FormatEntry> blockItems, IEnumerable<ClangFormatSettingsDocument.Entry> items, List<Issue> warnings, int insertIdx, string parentPrefix) {
        // Reference entries are looked up by c, with null mapped to an empty string.
        var itemDictionary = items.ToOverridingDictionary(i => i.c ?? "", null);

        foreach (var item in blockItems) {
            // Keyless entries, the plain list items, take no part in the comparison.
            if (!string.IsNullOrEmpty(item.Key)) {
                var referenceEntry = itemDictionary.GetOrDefault(item.Key);
                // A repeated local key finds nothing here once its first occurrence has matched
                // and been removed, so the duplicate is reported missing.
                if (referenceEntry == null) {
                    item.ReportMissing(warnings);
                } else if (item.Matches(referenceEntry, warnings)) {
                    itemDictionary.Remove(item.Key);
                } else {
                    item.ReportMissing(warnings);
                }
            }
        }

        // Iterating items rather than the dictionary keeps the reference order for inserted lines.
        foreach (var item in items) {
            if (itemDictionary.ContainsKey(item.c ?? ""))
                AddIssues(item, warnings, insertIdx, parentPrefix);
        }
    }

    /// <summary>
    /// Renders a reference entry as insertion text at insertIdx: a scalar as a single
    /// name-and-value line, a mapping as a header line followed by its children indented by one
    /// more ClangFormatPrefix. Childless mappings and other entry kinds add nothing.
    /// </summary>
    public static void AddIssues(ClangFormatSettingsDocument.Entry item, List<Issue> warnings, int insertIdx, string parentPrefix) {
        if (item is ClangFormatSettingsDocument.Entry.Scalar) {
            var sitem = item as ClangFormatSettingsDocument.Entry.Scalar;
            warnings.Add(new Issue() { Line = insertIdx, Text = parentPrefix + ((ClangFormatSettingsDocument.Entry)sitem).c + ": " + sitem.c, Kind = ChangeKind.Unchanged });
        }
        else if (item is ClangFormatSettingsDocument.Entry.Mapping) {
            var aitem = item as ClangFormatSettingsDocument.Entry.Mapping;
            if (aitem.b.Length > 0) {
                warnings.Add(new Issue() { Line = insertIdx, Text = parentPrefix + aitem.c + ": ", Kind = ChangeKind.Unchanged });
                foreach (var v in aitem.b) {
                    AddIssues(v, warnings, insertIdx, parentPrefix + ClangFormatPrefix);
                }
            }
        }
    }

    public Issue[] Compare(ClangFormatSettingsDocument refs) {
        List<Issue> warnings = new List<Issue>();
        // Top-level insertions go just above the end marker, with no indentation.
        EnsureChildBlockExists(m_Lines, refs.c, warnings, m_EndOfFileLine - 1, "");
        return warnings.ToArray();
    }

    public enum ChangeKind {
        Unchanged,
        Changed = 1,
        Missing
    }

    public struct Issue {
        /// <summary>
        /// Missing ranks 2, Changed and Unchanged rank 1, any other value 100.
        /// </summary>
        public int Priority {
            get {
                ChangeKind kind = this.Kind;
                int result;
                if (kind == ChangeKind.Missing) {
                    result = 2;
                } else if (kind == ChangeKind.Unchanged || kind == ChangeKind.Changed) {
                    result = 1;
                } else {
                    result = 100;
                }
                return result;
            }
        }

        public override string ToString() {
            return $"{this.Kind} at line {this.Line} : {this.Text}";
        }

        public int Line;

        public ChangeKind Kind;

        public string Text;
    }

    /// <summary>
    /// One parsed line of the local file; Line is its index in the input array and Path its
    /// indentation.
    /// </summary>
    private abstract class FormatEntry {
        public abstract int LastLine { get; }

        public abstract ClangFormatSettingsDocument.Entry ToSettingEntry();

        public abstract bool Matches(ClangFormatSettingsDocument.Entry entry, List<Issue> issues);

        public abstract void ReportMissing(List<Issue> issues);

        public string Key;

        public string Path;

        public int Line;

        public bool IsListItem;

        public class ScalarEntry : FormatEntry {
            public override int LastLine {
                get {
                    return base.Line;
                }
            }

            public override string ToString() {
                return this.Key + ": " + this.Value;
            }

            public override ClangFormatSettingsDocument.Entry ToSettingEntry() {
                var result = new ClangFormatSettingsDocument.Entry.Scalar();
                ((ClangFormatSettingsDocument.Entry)result).c = this.Key;
                result.c = this.Value;
                return result;
            }

            /// <summary>
            /// Any reference scalar counts as a match, so the key is not re-added; a differing
            /// value also records a Changed issue at this line whose text is the replacement line,
            /// keeping the local trailing comment.
            /// </summary>
            public override bool Matches(ClangFormatSettingsDocument.Entry entry, List<Issue> issues) {
                ClangFormatSettingsDocument.Entry.Scalar scalar = entry as ClangFormatSettingsDocument.Entry.Scalar;
                bool result;
                if (scalar != null) {
                    if (scalar.c == this.Value) {
                        result = true;
                    } else {
                        issues.Add(new Issue {
                            Line = base.Line,
                            Kind = ChangeKind.Changed,
                            Text = this.Path + this.Key + ": " + scalar.c + (this.Comment == null ? "" : " " + this.Comment)
                        });
                        result = true;
                    }
                } else {
                    result = false;
                }
                return result;
            }

            /// <summary>
            /// A Missing issue carries only the line; Text stays null.
            /// </summary>
            public override void ReportMissing(List<Issue> issues) {
                issues.Add(new Issue {
                    Line = base.Line,
                    Kind = ChangeKind.Missing
                });
            }

            public string Value;

            public string Comment;

            public string Extra;
        }

        /// <summary>
        /// A keyless '- value' line: it never matches, converts to nothing and reports nothing.
        /// </summary>
        public class ListItemEntry : FormatEntry {
            public override int LastLine {
                get {
                    return base.Line;
                }
            }

            public ListItemEntry() {
                this.IsListItem = true;
            }

            public override bool Matches(ClangFormatSettingsDocument.Entry entry, List<Issue> issues) {
                return false;
            }

            public override ClangFormatSettingsDocument.Entry ToSettingEntry() {
                return null;
            }

            public override void ReportMissing(List<Issue> issues) {
            }

            public string Value;
        }

        public class MappingEntry : FormatEntry {
            public override int LastLine {
                get {
                    FormatEntry last = this.Children.LastOrDefault();
                    int result;
                    if (last != null) {
                        result = last.LastLine;
                    } else {
                        result = this.Line;
                    }
                    return result;
                }
            }

            public override string ToString() {
                return string.Format("{0}: {1} values", this.Key, this.Children.Count);
            }

            public override ClangFormatSettingsDocument.Entry ToSettingEntry() {
                return new ClangFormatSettingsDocument.Entry.Mapping {
                    c = this.Key,
                    b = this.Children.Select(x => x.ToSettingEntry()).WhereNotNull().ToArray()
                };
            }

            /// <summary>
            /// Against a reference mapping, children are compared recursively and missing reference
            /// keys are inserted after the block's last line, indented like the last child's Path,
            /// or by this Path plus ClangFormatPrefix when the block is empty. Any reference
            /// mapping returns true, whatever the children's results.
            /// </summary>
            public override bool Matches(ClangFormatSettingsDocument.Entry entry, List<Issue> issues) {
                ClangFormatSettingsDocument.Entry.Mapping mapping = entry as ClangFormatSettingsDocument.Entry.Mapping;
                bool result;
                if (mapping != null) {
                    FormatEntry last = this.Children.LastOrDefault();
                    string text;
                    if (last != null) {
                        text = last.Path;
                    } else {
                        text = null;
                    }
                    string defaultValue = text;
                    EnsureChildBlockExists(this.Children, mapping.b, issues, this.LastLine, defaultValue ?? (this.Path + ClangFormatPrefix));
                    result = true;
                } else {
                    result = false;
                }
                return result;
            }

            /// <summary>
            /// Marks this line and every nested line, recursively, as missing.
            /// </summary>
            public override void ReportMissing(List<Issue> issues) {
                issues.Add(new Issue {
                    Kind = ChangeKind.Missing,
                    Line = this.Line
                });
                foreach (FormatEntry child in this.Children) {
                    child.ReportMissing(issues);
                }
            }

            public List<FormatEntry> Children = new List<FormatEntry>();
        }
    }
}
