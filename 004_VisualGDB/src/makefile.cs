/*
 * Parses a makefile into a list of typed line objects, lets callers read and change chosen
 * variables, and writes the text back. Each item keeps its original text and its physical line
 * span, so lines that are never edited are saved exactly as read, and an edited assignment
 * rebuilds its text from the spacing, operator and comment it saved. Callers work with four groups
 * of settings: plain compiler flags, qmake-style variables, Android NDK module blocks that run
 * from "include $(CLEAR_VARS)" to a build include, and APP_ application variables. Every insertion
 * or removal renumbers the StartLine and EndLine of the items after it, which keeps the line-range
 * lookups through FindLineIndex correct. Code that edits several module blocks therefore works
 * from the bottom of the file upward.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Android;
using VisualGDB.Wizard.Toolchains;

internal class Makefile
{
    public readonly string FilePath;
    /// <summary>
    /// Used both to join the physical lines of one logical line and to separate items on output, so
    /// a saved file uses CRLF throughout and ends with one.
    /// </summary>
    private const string NewLine = "\r\n";
    /// <summary>
    /// Name of the variable that holds test-framework flags. WriteApplicationFlags adds a reference
    /// to it into the C and C++ flags, and ReadApplicationFlags removes that reference again.
    /// </summary>
    private const string TestFrameworkMacro = "TEST_FRAMEWORK_FLAGS";
    private const string TestFrameworkFlagPlaceholder = "$(" + TestFrameworkMacro + ")";
    /// <summary>
    /// Include arguments that close an Android module block. They are compared as exact strings,
    /// after Directive has split off the spacing around the argument.
    /// </summary>
    const string BuildSharedLibrary = "$(BUILD_SHARED_LIBRARY)";
    const string BuildStaticLibrary = "$(BUILD_STATIC_LIBRARY)";
    const string PrebuildSharedLibrary = "$(PREBUILT_SHARED_LIBRARY)";
    const string PrebuildStaticLibrary = "$(PREBUILT_STATIC_LIBRARY)";
    const string BuildExecutable = "$(BUILD_EXECUTABLE)";
    const string ClearVars = "$(CLEAR_VARS)";

    /// <summary>
    /// EndLine of the last item, or 0 when there are no items. Append positions are computed as
    /// this value plus one.
    /// </summary>
    public int LastLineNumber
    {
        get
        {
            if (Lines == null || Lines.Count == 0)
                return 0;
            return Lines[Lines.Count - 1].EndLine;
        }
    }

    public List<MakefileLine> Lines = new List<MakefileLine>();
    /// <summary>
    /// The prefix that marks a recipe line. It starts as a tab and changes when a .RECIPEPREFIX
    /// assignment is parsed, so it only affects lines parsed after that assignment.
    /// </summary>
    string RecipePrefix = "\t";

    /// <summary>
    /// An empty path leaves Lines empty and reads nothing. Passing lines lets a caller parse text
    /// that is not on disk; otherwise the file is read, and a read failure is thrown here because
    /// it happens outside ParseMakefile's catch.
    /// </summary>
    public Makefile(string filePath, string[] lines = null)
    {
        FilePath = filePath;
        if (string.IsNullOrEmpty(filePath))
            return;

        string[] allText = lines ?? File.ReadAllLines(filePath);
        ParseMakefile(allText);
    }

    /// <summary>
    /// Each pass consumes one logical line: ReadLogicalLine returns the index of the last physical
    /// line joined by backslash continuations, and the loop's increment moves past it. The order of
    /// the checks matters. Comments go first so a '#' line holding '=' or ':' is never parsed as
    /// code. Assignments go before rules so "A := b" is not read as a rule. Recipe lines are only
    /// recognised while the last code line was a rule, and there a recipe line is never read as an
    /// assignment. Any exception ends parsing quietly and keeps the lines read so far.
    /// </summary>
    private void ParseMakefile(string[] allText)
    {
        try
        {
            bool wasRecipe = false;

            // start is the first physical line of the logical line. After ReadLogicalLine, index
            // is its last physical line, so multi-line items get a span such as 4–6.
            for (int index = 0; index < allText.Length; index++)
            {
                int start = index;
                string str;
                index = MakefileLine.ReadLogicalLine(start, ref allText, out str);
                // wasRecipe is not changed by comment, blank or directive lines, so a tab-prefixed
                // line after a comment that follows a rule is still parsed as a recipe.
                if (CommentLine.IsBlankOrComment(str))
                {
                    Lines.Add(new CommentLine(str, start, index));
                }
                else if (Directive.IsDirectiveLine(str))
                {
                    Lines.Add(new Directive(str, start, index));
                }
                else if (!(wasRecipe && RecipeLine.StartsWithPrefix(str, RecipePrefix)) && Assignment.IsVariableLine(str))
                {
                    Assignment assignment = new Assignment(str, start, index);
                    Lines.Add(assignment);
                    wasRecipe = false;

                    // Only the first character of the value is used. ".RECIPEPREFIX = >" makes ">"
                    // the prefix, and an empty value brings back the tab.
                    if (assignment.Name == ".RECIPEPREFIX")
                    {
                        string recipe = assignment.GetValue().TrimStart();
                        RecipePrefix = recipe.Length > 0 ? recipe[0].ToString() : "\t";
                    }
                }
                else if (Rule.IsRuleLine(str))
                {
                    Lines.Add(new Rule(str, start, index));
                    wasRecipe = true;
                }
                else if (wasRecipe && RecipeLine.StartsWithPrefix(str, RecipePrefix))
                {
                    Lines.Add(new RecipeLine(str, start, index));
                }
                else
                {
                    Lines.Add(new TextLine(str, start, index));
                    wasRecipe = false;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the caller's list object itself, so edits made through this Makefile also show up in
    /// that list.
    /// </summary>
    public Makefile(List<MakefileLine> lines, string filePath)
    {
        Lines = lines;
        FilePath = filePath;
    }

    /// <summary>
    /// Each item is followed by NewLine, including the last one. Items that span several physical
    /// lines already contain their own line breaks.
    /// </summary>
    public override string ToString()
    {
        string res = "";
        foreach (MakefileLine i in Lines)
            res = res + i.ToString() + NewLine;
        return res;
    }

    public void Save()
    {
        SaveTo(FilePath);
    }

    /// <summary>
    /// The active session, if any, is notified before the file is touched. Then the old file is
    /// optionally kept as a backup, and finally the whole rendered text replaces the file.
    /// </summary>
    public void SaveTo(string path)
    {
        AppHost.ActionRunner.ActiveSession?.OnBeforeSavingProfile(path);
        if (Diagnostics4.KeepMakefileBackups && !string.IsNullOrEmpty(path) && File.Exists(path))
        {
            // Any earlier backup is deleted first, because File.Move fails when the target already
            // exists.
            string backupPath = path + ".old";
            if (File.Exists(backupPath))
                File.Delete(backupPath);
            File.Move(path, backupPath);
        }
        File.WriteAllText(path, ToString());
    }

    /// <summary>
    /// Maps a physical line number to an index in Lines. Every item covers at least one physical
    /// line, so an item's index never exceeds its StartLine, and the downward scan can begin at
    /// index = line, capped at the last item. Line numbers past the last line map to Lines.Count,
    /// the insertion point at the end.
    /// </summary>
    protected int FindLineIndex(int line)
    {
        if (Lines.Count == 0)
            return 0;
        if (line > LastLineNumber)
            return Lines.Count;
        for (int index = Math.Min(line, Lines.Count - 1); index >= 0; index--)
        {
            if (Lines[index].StartLine <= line && Lines[index].EndLine >= line)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// ASFLAGS and LDFLAGS fall back to AFLAGS and LFLAGS only when the first variable is missing
    /// (null). A variable that is present but empty is kept as it is.
    /// </summary>
    public void GetCompilerFlags(out string cflags, out string asflags, out string ldflags)
    {
        cflags = GetValue("CFLAGS", 0, -1);
        asflags = GetValue("ASFLAGS", 0, -1);
        if (asflags == null)
            asflags = GetValue("AFLAGS", 0, -1);

        ldflags = GetValue("LDFLAGS", 0, -1);
        if (ldflags == null)
            ldflags = GetValue("LFLAGS", 0, -1);
    }

    /// <summary>
    /// Each field comes from the first assignment with that name anywhere in the file. A missing
    /// variable leaves its field null. Word lists are split on single spaces.
    /// </summary>
    public ToolFlagsExtendedLinkerGroups ReadToolFlags()
    {
        ToolFlagsExtendedLinkerGroups result = new ToolFlagsExtendedLinkerGroups();
        // Macros written by WriteExtendedFlags can be wrapped in single quotes by EscapeQuotes.
        // Removing the quotes here means "'A|B'" is read back as "A|B".
        result.PreprocessorMacros = GetWords("PREPROCESSOR_MACROS", " ", 0, -1)?.Select(RemoveQuotes).ToArray();
        result.IncludeDirectories = GetWords("INCLUDE_DIRS", " ", 0, -1);
        result.AdditionalLibraryDirectories = GetWords("LIBRARY_DIRS", " ", 0, -1);
        result.AdditionalLibraries = GetWords("LIBRARY_NAMES", " ", 0, -1);
        result.AdditionalLinkerInputs = GetWords("ADDITIONAL_LINKER_INPUTS", " ", 0, -1);
        result.AdditionalFrameworks = GetWords("MACOS_FRAMEWORKS", " ", 0, -1);
        result.LinuxPackages = GetWords("LINUX_PACKAGES", " ", 0, -1);
        result.CFLAGS = GetValue("CFLAGS", 0, -1);
        result.CXXFLAGS = GetValue("CXXFLAGS", 0, -1);
        result.ASFLAGS = GetValue("ASFLAGS", 0, -1);
        result.LDFLAGS = GetValue("LDFLAGS", 0, -1);
        result.COMMONFLAGS = GetValue("COMMONFLAGS", 0, -1);
        result.LinkerScript = GetValue("LINKER_SCRIPT", 0, -1);
        result.START_GROUP = GetValue("START_GROUP", 0, -1);
        result.END_GROUP = GetValue("END_GROUP", 0, -1);
        result.MakeLinkerScriptExplicit();
        return result;
    }

    /// <summary>
    /// Wraps a value in single quotes when it contains '|' and has no single quote of its own. For
    /// example, "A|B" becomes "'A|B'". A null value becomes an empty string.
    /// </summary>
    static string EscapeQuotes(string s)
    {
        if (s == null)
            s = "";
        if (s.Contains("|") && !s.Contains("'"))
            return "'" + s + "'";
        return s;
    }

    /// <summary>
    /// Strips every leading and trailing single quote. A null value becomes an empty string.
    /// </summary>
    static private string RemoveQuotes(string arg)
    {
        if (arg == null)
            arg = "";
        return arg.Trim('\'');
    }

    /// <summary>
    /// Apart from LINKER_SCRIPT, every variable here is updated only if the makefile already
    /// assigns it; nothing new is added for the others. A null word list leaves its variable
    /// unchanged, but a null flag string clears an existing value, because SetValueText turns null
    /// into an empty string.
    /// </summary>
    public void WriteExtendedFlags(ToolFlagsExtendedLinkerGroups a)
    {
        if (a == null)
            return;

        // Read from the "Settings" key, with 0 when the setting is not present, and passed to
        // FallbackUpdaters.b together with each word list.
        int maxLineLength = new Dravidor.RegistryKey("Settings").GetInt("MaxMakefileItemsPerLine", 0);

        SetWordsVariable(
            "PREPROCESSOR_MACROS",
            a.PreprocessorMacros?.Select(EscapeQuotes).ToArray(),
            maxLineLength
        );
        SetWordsVariable("INCLUDE_DIRS", a.IncludeDirectories, maxLineLength);
        SetWordsVariable("LIBRARY_DIRS", a.AdditionalLibraryDirectories, maxLineLength);
        SetWordsVariable("LIBRARY_NAMES", a.AdditionalLibraries, maxLineLength);
        SetWordsVariable("ADDITIONAL_LINKER_INPUTS", a.AdditionalLinkerInputs, maxLineLength);
        SetWordsVariable("MACOS_FRAMEWORKS", a.AdditionalFrameworks, maxLineLength);
        SetWordsVariable("LINUX_PACKAGES", a.LinuxPackages, maxLineLength);
        SetValue("CFLAGS", a.CFLAGS, 0, -1);
        SetValue("CXXFLAGS", a.CXXFLAGS, 0, -1);
        SetValue("ASFLAGS", a.ASFLAGS, 0, -1);
        SetValue("LDFLAGS", a.LDFLAGS, 0, -1);
        SetValue("COMMONFLAGS", a.COMMONFLAGS, 0, -1);
        // The only variable in this method that gets a new ":=" line when the makefile does not
        // have it yet.
        SetOrAddVariable("LINKER_SCRIPT", a.LinkerScript, AssignmentOperator.Simple);
        SetValue("START_GROUP", a.StartGroup, 0, -1);
        SetValue("END_GROUP", a.EndGroup, 0, -1);
    }

    /// <summary>
    /// Uses SetValue, so only tools the makefile already assigns are replaced. LD is set to
    /// "$(CXX)", which makes the link step use the C++ compiler command.
    /// </summary>
    internal void ApplyToolchain(ToolchainDefinition toolchainToBeUsed)
    {
        SetValue("CC", toolchainToBeUsed.FixSlashesAndSubstituteRoot(toolchainToBeUsed.GCC, false), 0, -1);
        SetValue("CXX", toolchainToBeUsed.FixSlashesAndSubstituteRoot(toolchainToBeUsed.GXX, false), 0, -1);
        SetValue("CC", toolchainToBeUsed.FixSlashesAndSubstituteRoot(toolchainToBeUsed.GCC, false), 0, -1);
        SetValue("LD", "$(CXX)", 0, -1);
        SetValue("AR", toolchainToBeUsed.FixSlashesAndSubstituteRoot(toolchainToBeUsed.AR, false), 0, -1);
        SetValue("OBJCOPY", toolchainToBeUsed.FixSlashesAndSubstituteRoot(toolchainToBeUsed.OBJCOPY, false), 0, -1);
    }

    /// <summary>
    /// Writes qmake variables. New ones are appended with "+=". LIBS is built as -L directories,
    /// then -l libraries, then other inputs, which is the form ReadQmakeFlags splits apart again.
    /// </summary>
    public void WriteQmakeFlags(ToolFlags a)
    {
        if (a == null)
            return;

        int maxLineLength = new Dravidor.RegistryKey("Settings").GetInt("MaxMakefileItemsPerLine", 0);

        SetWordsArray("DEFINES", a.PreprocessorMacros, maxLineLength);
        SetWordsArray("INCLUDEPATH", a.IncludeDirectories, maxLineLength);

        List<string> linkerSettings = new List<string>();
        if (a.AdditionalLibraryDirectories != null)
            foreach (string path in a.AdditionalLibraryDirectories)
                linkerSettings.Add("-L" + path);
        if (a.AdditionalLibraries != null)
            foreach (string lib in a.AdditionalLibraries)
                linkerSettings.Add("-l" + lib);
        if (a.AdditionalLinkerInputs != null)
            foreach (string ldflag in a.AdditionalLinkerInputs)
                linkerSettings.Add(ldflag);
        SetWordsArray("LIBS", linkerSettings.ToArray(), maxLineLength);

        SetQmakeVariable("QMAKE_CXXFLAGS", a.CXXFLAGS);
        SetQmakeVariable("QMAKE_CFLAGS", a.CFLAGS);
        SetQmakeVariable("COMMONFLAGS", a.COMMONFLAGS);
        SetQmakeVariable("QMAKE_LFLAGS", a.LDFLAGS);
    }

    /// <summary>
    /// Replaces the value of the first assignment with this name, keeping its operator. Only when
    /// there is no such assignment is a new "+=" line appended.
    /// </summary>
    public void SetQmakeVariable(string desiredVariable, string cmd)
    {
        SetOrAddVariable(desiredVariable, cmd, AssignmentOperator.Append);
    }

    /// <summary>
    /// A null array leaves the variable untouched. An empty array writes an empty value.
    /// </summary>
    protected void SetJoinedArray(string desiredVariable, string[] items, string delimeter = " ")
    {
        if (items == null)
            return;

        string j = string.Join(delimeter, items);
        SetQmakeVariable(desiredVariable, j);
    }

    protected void SetWordsArray(string desiredVariable, string[] items, int lineLength)
    {
        if (items == null)
            return;

        string j = FallbackUpdaters.b(items, lineLength);
        SetQmakeVariable(desiredVariable, j);
    }

    /// <summary>
    /// Each part is expanded through the environment when one is given, and is used as it is
    /// otherwise.
    /// </summary>
    public static string CombinePaths(string first, string second, BuildEnvironment environment)
    {
        return Path.Combine(environment != null ? environment.ExpandVariables(first) : first, environment != null ? environment.ExpandVariables(second) : second);
    }

    /// <summary>
    /// Sorts flags by prefix, and null entries are skipped. For example, "-L/usr/lib -lm foo.o"
    /// gives directories ["/usr/lib"], libraries ["m"] and other inputs ["foo.o"]. The lists are
    /// always created, even when flags is null.
    /// </summary>
    public static void SplitLibraryFlags(IEnumerable<string> flags, out List<string> libraryDirectories, out List<string> libraries, out List<string> otherInputs)
    {
        libraryDirectories = new List<string>();
        libraries = new List<string>();
        otherInputs = new List<string>();
        if (flags != null)
        {
            foreach (string flag in flags)
            {
                if (flag != null)
                {
                    if (flag.StartsWith("-L"))
                        libraryDirectories.Add(flag.Substring(2));
                    else if (flag.StartsWith("-l"))
                        libraries.Add(flag.Substring(2));
                    else
                        otherInputs.Add(flag);
                }
            }
        }
    }

    /// <summary>
    /// Reverses WriteQmakeFlags. The library lists are never null, even when LIBS is missing, while
    /// the other fields are null when their variables are missing.
    /// </summary>
    public ToolFlags ReadQmakeFlags()
    {
        ToolFlags result = new ToolFlags()
        {
            PreprocessorMacros = GetWords("DEFINES", " ", 0, -1),
            IncludeDirectories = GetWords("INCLUDEPATH", " ", 0, -1)
        };
        List<string> amPath;
        List<string> amLibs;
        List<string> amInputs;
        SplitLibraryFlags(GetWords("LIBS", " ", 0, -1), out amPath, out amLibs, out amInputs);
        result.AdditionalLibraryDirectories = amPath.ToArray();
        result.AdditionalLibraries = amLibs.ToArray();
        result.AdditionalLinkerInputs = amInputs.ToArray();
        result.CXXFLAGS = GetValue("QMAKE_CXXFLAGS", 0, -1);
        result.LDFLAGS = GetValue("QMAKE_LFLAGS", 0, -1);
        result.CFLAGS = GetValue("QMAKE_CFLAGS", 0, -1);
        result.COMMONFLAGS = GetValue("COMMONFLAGS", 0, -1);
        return result;
    }

    /// <summary>
    /// Scans the items once as a two-state machine. An include of $(CLEAR_VARS) opens a block, and
    /// the next include of a build or prebuilt macro closes it. Includes of anything else are
    /// ignored in both states, including a second $(CLEAR_VARS) before the block closes, so a block
    /// starts at the first CLEAR_VARS.
    /// </summary>
    public List<AndroidModule> GetAndroidModules()
    {
        List<AndroidModule> resultMakefile = new List<AndroidModule>();

        bool wasclearvars = false;
        int clearvarPosition = -1;
        foreach (MakefileLine line in Lines)
        {
            Directive directive = line as Directive;
            if (directive != null && directive.GetKind() == DirectiveKind.Include)
            {
                if (!wasclearvars)
                {
                    if (directive.GetArgument() == ClearVars)
                    {
                        clearvarPosition = directive.StartLine;
                        wasclearvars = true;
                    }
                }
                else if (IsModuleEndTarget(directive.GetArgument()))
                {
                    wasclearvars = false;
                    // The module covers the lines from the CLEAR_VARS directive through the
                    // closing include. Because GetValue stops before the item holding its end
                    // line, lookups inside this range search every line except the closing
                    // include.
                    AndroidModule c = new AndroidModule(clearvarPosition, directive.EndLine);
                    c.Name = GetValue("LOCAL_MODULE", c.StartLine, c.Endline);
                    c.LocalSourceFiles = GetWords("LOCAL_SRC_FILES", " ", c.StartLine, c.Endline);
                    c.LocalExportIncludes = GetWords("LOCAL_EXPORT_C_INCLUDES", " ", c.StartLine, c.Endline);
                    c.OutputType = GetModuleType(directive.GetArgument());
                    c.Flags = ReadModuleFlags(c.StartLine, c.Endline);
                    resultMakefile.Add(c);
                }
            }
        }
        return resultMakefile;
    }

    protected bool IsModuleEndTarget(string i)
    {
        return i == BuildSharedLibrary || i == BuildStaticLibrary || i == PrebuildSharedLibrary ||
        i == PrebuildStaticLibrary || i == BuildExecutable;
    }

    /// <summary>
    /// Any unrecognised argument is treated as a shared library build.
    /// </summary>
    protected AndroidModuleType GetModuleType(string i)
    {
        switch (i)
        {
            case BuildSharedLibrary: return AndroidModuleType.BUILD_SHARED_LIBRARY;
            case BuildStaticLibrary: return AndroidModuleType.BUILD_STATIC_LIBRARY;
            case PrebuildSharedLibrary: return AndroidModuleType.PREBUILT_SHARED_LIBRARY;
            case PrebuildStaticLibrary: return AndroidModuleType.PREBUILT_STATIC_LIBRARY;
            case BuildExecutable: return AndroidModuleType.BUILD_EXECUTABLE;
            default: return AndroidModuleType.BUILD_SHARED_LIBRARY;
        }
    }

    /// <summary>
    /// Returns a file name only for prebuilt modules that list at least one source file, taking the
    /// first one. It returns null in every other case.
    /// </summary>
    protected static string GetPrebuiltFileName(AndroidModule item)
    {
        if (item == null)
            return null;
        if (item.OutputType != AndroidModuleType.PREBUILT_SHARED_LIBRARY && item.OutputType != AndroidModuleType.PREBUILT_STATIC_LIBRARY)
            return null;

        if (item.LocalSourceFiles == null || item.LocalSourceFiles.Length == 0)
            return null;

        return Path.GetFileName(item.LocalSourceFiles[0]);
    }

    /// <summary>
    /// Strips the "lib" prefix and then one ".so" or ".a" suffix. For example, "libs/libfoo.so"
    /// becomes "foo" and "libbar.a" becomes "bar". Other names only lose a "lib" prefix if they
    /// have one.
    /// </summary>
    public static string GetLibraryName(AndroidModule m)
    {
        string FileName = GetPrebuiltFileName(m);
        if (FileName == null)
            return null;

        if (FileName.StartsWith("lib"))
            FileName = FileName.Substring("lib".Length);

        if (FileName.EndsWith(".so"))
            FileName = FileName.Substring(0, FileName.Length - ".so".Length);
        else if (FileName.EndsWith(".a"))
            FileName = FileName.Substring(0, FileName.Length - ".a".Length);

        return FileName;
    }

    /// <summary>
    /// First applies each module: blocks that exist are updated in place, and blocks without a line
    /// range are appended. Then the blocks are read again, and every block whose LOCAL_MODULE
    /// matches no name in the list is deleted.
    /// </summary>
    public void UpdateAndroidModules(List<AndroidModule> modules)
    {
        // Existing blocks are processed from the bottom up, because lines inserted into a block
        // only shift the lines below it, so the ranges of blocks not yet processed stay correct.
        // New modules sort last, with a key of -1, and are appended after all in-place edits.
        foreach (AndroidModule i in modules.OrderByDescending(m => m.StartLine < 0 || m.Endline < 0 ? -1 : m.StartLine))
            UpdateModule(i);

        List<AndroidModule> currentModules = GetAndroidModules();
        List<AndroidModule> remove = new List<AndroidModule>();
        foreach (AndroidModule i in currentModules)
        {
            bool found = false;
            foreach (AndroidModule modl in modules)
                if (modl.Name == i.Name)
                {
                    found = true;
                    break;
                }
            if (!found)
                remove.Add(i);
        }
        // Removal also goes from the bottom up, so deleting one block never shifts the recorded
        // range of a block still to be deleted.
        foreach (AndroidModule i in remove.OrderByDescending(m => m.StartLine))
            RemoveModuleBlock(i);
    }

    /// <summary>
    /// Deletes every item from the one holding StartLine through the one holding Endline, then
    /// lowers the line numbers of all later items by the block's physical line count.
    /// </summary>
    protected void RemoveModuleBlock(AndroidModule item)
    {
        int startIndex = FindLineIndex(item.StartLine);
        int length = FindLineIndex(item.Endline) - startIndex + 1;

        int replacedLineCount = item.Endline - item.StartLine + 1;

        Lines.RemoveRange(startIndex, length);

        // If removing the block leaves two blank lines next to each other, the earlier one is
        // dropped. If the block was at the end of the file, a blank line before it is dropped. For
        // example, blank, block, blank becomes a single blank line.
        if (startIndex < Lines.Count && startIndex - 1 >= 0 && Lines[startIndex - 1].RawText != null && Lines[startIndex].RawText != null && Lines[startIndex - 1].RawText.Trim() == "" && Lines[startIndex].RawText.Trim() == "")
            Lines.RemoveAt(startIndex - 1);
        else if (startIndex == Lines.Count && startIndex - 1 >= 0 && Lines[startIndex - 1].RawText != null && Lines[startIndex - 1].RawText.Trim() == "")
            Lines.RemoveAt(startIndex - 1);

        for (int j = startIndex; j < Lines.Count; j++)
        {
            Lines[j].StartLine -= replacedLineCount;
            Lines[j].EndLine -= replacedLineCount;
        }
    }

    /// <summary>
    /// Reads the first assignment of each LOCAL_ variable inside the given line range, so
    /// assignments in other modules are never picked up.
    /// </summary>
    protected AndroidModuleToolFlags ReadModuleFlags(int blockStart, int blockEnd)
    {
        return new AndroidModuleToolFlags()
        {
            IncludeDirectories = GetWords("LOCAL_C_INCLUDES", " ", blockStart, blockEnd),
            StaticLibraries = GetWords("LOCAL_STATIC_LIBRARIES", " ", blockStart, blockEnd),
            SharedLibraries = GetWords("LOCAL_SHARED_LIBRARIES", " ", blockStart, blockEnd),
            SystemLibraries = GetWords("LOCAL_LDLIBS", " ", blockStart, blockEnd),
            CFLAGS = GetValue("LOCAL_CFLAGS", blockStart, blockEnd),
            CXXFLAGS = GetValue("LOCAL_CPPFLAGS", blockStart, blockEnd),
            LDFLAGS = GetValue("LOCAL_LDFLAGS", blockStart, blockEnd),
            LOCAL_CPP_FEATURES = GetValue("LOCAL_CPP_FEATURES", blockStart, blockEnd)
        };
    }

    /// <summary>
    /// A negative StartLine or Endline marks a module that is not in the file yet, so a new block
    /// is appended; otherwise the existing block's variables are rewritten.
    /// </summary>
    protected void UpdateModule(AndroidModule item)
    {
        if (item == null)
            return;

        if (item.StartLine < 0 || item.Endline < 0)
        {
            WriteNewModuleBlock(item);
            return;
        }

        WriteModuleFlags(item);
    }

    /// <summary>
    /// Variables with null values are skipped. Others replace the first assignment inside the
    /// block, or are inserted just before the block's closing include when the block does not have
    /// them.
    /// </summary>
    protected void WriteModuleFlags(AndroidModule item)
    {
        if (item == null)
            return;

        var flags = item.Flags;
        if (flags == null)
            return;

        SetModuleListVariable(item, "LOCAL_C_INCLUDES", flags.IncludeDirectories, " ");
        SetModuleListVariable(item, "LOCAL_STATIC_LIBRARIES", flags.StaticLibraries, " ");
        SetModuleListVariable(item, "LOCAL_SHARED_LIBRARIES", flags.SharedLibraries, " ");
        SetModuleListVariable(item, "LOCAL_LDLIBS", flags.SystemLibraries, " ");
        SetModuleVariable(item, "LOCAL_CFLAGS", flags.CFLAGS);
        SetModuleVariable(item, "LOCAL_CPPFLAGS", flags.CXXFLAGS);
        SetModuleVariable(item, "LOCAL_LDFLAGS", flags.LDFLAGS);
        SetModuleVariable(item, "LOCAL_CPP_FEATURES", flags.LOCAL_CPP_FEATURES);
        SetModuleListVariable(item, "LOCAL_EXPORT_C_INCLUDES", item.LocalExportIncludes, " ");
    }

    /// <summary>
    /// Appends to the first matching assignment inside the block, or inserts a new ":=" line. It
    /// returns true only when a new line was inserted; it returns false both for null arguments and
    /// when an existing assignment was extended.
    /// </summary>
    public bool AddModuleVariable(AndroidModule item, string VariableName, string VariableValue, string delimeter = " ")
    {
        if (VariableValue == null || VariableName == null || item == null || delimeter == null)
            return false;
        if (!AppendToVariable(
            VariableName,
            VariableValue,
            item.StartLine,
            item.Endline,
            delimeter
        ))
        {
            InsertModuleLine(
                new Assignment(VariableName, VariableValue, AssignmentOperator.Simple, 0, 0),
                item
            );
            return true;
        }
        return false;
    }

    protected void SetModuleListVariable(AndroidModule item, string variable, string[] itemValue, string delimeter = " ")
    {
        if (itemValue == null)
            return;

        string textOld = string.Join(delimeter, itemValue);
        SetModuleVariable(item, variable, textOld);
    }

    /// <summary>
    /// Searches only inside the module's line range, so a variable with the same name in another
    /// module is never changed.
    /// </summary>
    protected void SetModuleVariable(AndroidModule item, string variable, string itemValue)
    {
        if (itemValue != null && !SetValue(variable, itemValue, item.StartLine, item.Endline))
        {
            InsertModuleLine(
                new Assignment(variable, itemValue, AssignmentOperator.Simple, 0, 0),
                item
            );
        }
    }

    /// <summary>
    /// Inserts at the block's last line, which places the new item just before the closing include.
    /// The module's Endline is raised by one so that later lookups on the same module still reach
    /// that include.
    /// </summary>
    protected void InsertModuleLine(MakefileLine _item, AndroidModule itemd)
    {
        InsertLine(_item, itemd.Endline);
        itemd.Endline++;
    }

    /// <summary>
    /// Appends a blank separator, the CLEAR_VARS include, LOCAL_MODULE, LOCAL_SRC_FILES, optional
    /// export includes and the closing include that matches the output type. The module's own line
    /// range is not updated here; UpdateAndroidModules reads it again through GetAndroidModules.
    /// </summary>
    public void WriteNewModuleBlock(AndroidModule item)
    {
        AppendLine(new CommentLine("", 0, 0));
        AppendLine(new Directive("include " + ClearVars, 0, 0));
        AppendLine(new Assignment("LOCAL_MODULE", item.Name, AssignmentOperator.Simple, 0, 0));
        AppendLine(new Assignment("LOCAL_SRC_FILES", item.LocalSourceFiles != null ? string.Join(" ", item.LocalSourceFiles) : "", AssignmentOperator.Simple, 0, 0));
        if (item.LocalExportIncludes != null)
            AppendLine(new Assignment("LOCAL_EXPORT_C_INCLUDES", string.Join(" ", item.LocalExportIncludes), AssignmentOperator.Simple, 0, 0));
        if (item.OutputType == AndroidModuleType.PREBUILT_SHARED_LIBRARY)
            AppendLine(new Directive("include " + PrebuildSharedLibrary, 0, 0));
        else if (item.OutputType == AndroidModuleType.PREBUILT_STATIC_LIBRARY)
            AppendLine(new Directive("include " + PrebuildStaticLibrary, 0, 0));
        else if (item.OutputType == AndroidModuleType.BUILD_SHARED_LIBRARY)
            AppendLine(new Directive("include " + BuildSharedLibrary, 0, 0));
        else if (item.OutputType == AndroidModuleType.BUILD_STATIC_LIBRARY)
            AppendLine(new Directive("include " + BuildStaticLibrary, 0, 0));
        else if (item.OutputType == AndroidModuleType.BUILD_EXECUTABLE)
            AppendLine(new Directive("include " + BuildExecutable, 0, 0));
    }

    /// <summary>
    /// Reads the first assignment of each application-level variable anywhere in the file. Missing
    /// variables stay null.
    /// </summary>
    public AndroidApplicationToolFlags ReadApplicationFlags()
    {
        AndroidApplicationToolFlags Result = new AndroidApplicationToolFlags()
        {
            APP_ABI = GetValue("APP_ABI", 0, -1),
            NDK_TOOLCHAIN_VERSION = GetValue("NDK_TOOLCHAIN_VERSION", 0, -1),
            APP_STL = GetValue("APP_STL", 0, -1),
            CFLAGS = GetValue("APP_CFLAGS", 0, -1),
            CXXFLAGS = GetValue("APP_CPPFLAGS", 0, -1),
            LDFLAGS = GetValue("APP_LDFLAGS", 0, -1),
            TestFlags = GetValue(TestFrameworkMacro, 0, -1),
        };

        // Removes the placeholder that WriteApplicationFlags inserts. For example, "-O2
        // $(TEST_FRAMEWORK_FLAGS)" is read back as "-O2".
        Result.CFLAGS = Result.CFLAGS?.Replace(TestFrameworkFlagPlaceholder, "").Trim();
        Result.CXXFLAGS = Result.CXXFLAGS?.Replace(TestFrameworkFlagPlaceholder, "").Trim();

        return Result;
    }

    /// <summary>
    /// Each variable is replaced in place or appended at the end. TEST_FRAMEWORK_FLAGS is placed
    /// above the first content line instead, so it comes before the flag variables that refer to
    /// it.
    /// </summary>
    public void WriteApplicationFlags(AndroidApplicationToolFlags item)
    {
        if (item == null)
            return;

        SetVariable("APP_ABI", item.APP_ABI, false);
        SetVariable("NDK_TOOLCHAIN_VERSION", item.NDK_TOOLCHAIN_VERSION, false);
        SetVariable("APP_STL", item.APP_STL, false);
        string TestPlaceholder = TestFrameworkFlagPlaceholder;
        string modifiedFlags = item.CFLAGS;
        // The placeholder is added only when test flags are set and the flags do not already
        // contain it. Flags that were read earlier have the placeholder stripped, so writing them
        // back with empty TestFlags leaves the placeholder out.
        if (!string.IsNullOrEmpty(item.TestFlags))
            if (modifiedFlags?.Contains(TestPlaceholder) != true)
                modifiedFlags = LoadedBSP.Combine(modifiedFlags, TestPlaceholder, " ");
        SetVariable("APP_CFLAGS", modifiedFlags, false);
        modifiedFlags = item.CXXFLAGS;
        if (!string.IsNullOrEmpty(item.TestFlags))
            if (modifiedFlags?.Contains(TestPlaceholder) != true)
                modifiedFlags = LoadedBSP.Combine(modifiedFlags, TestPlaceholder, " ");
        SetVariable("APP_CPPFLAGS", modifiedFlags, false);
        SetVariable("APP_LDFLAGS", item.LDFLAGS, false);
        SetVariable(TestFrameworkMacro, item.TestFlags, true);
    }

    /// <summary>
    /// A null value writes nothing. When SetValue finds no existing assignment, a new ":=" line is
    /// added at the end, or at the top of the content when AddOnTop is set.
    /// </summary>
    protected void SetVariable(string AndroidVariable, string AndroidValue, bool AddOnTop = false)
    {
        if (AndroidValue == null)
            return;

        if (!SetValue(AndroidVariable, AndroidValue, 0, -1))
        {
            int insertPos = Lines.Count == 0 ? 0 : LastLineNumber + 1;

            // Picks the first item that is neither empty nor starts with '#'. If there is no such
            // item, FirstOrDefault gives 0.
            if (AddOnTop)
                insertPos = Enumerable.Range(0, Lines.Count).FirstOrDefault(IsContentLine);

            InsertLine(new Assignment(AndroidVariable, AndroidValue, AssignmentOperator.Simple, 0, 0), insertPos);
        }
    }

    /// <summary>
    /// Splits on the delimiter, then trims line breaks and tabs from each word and drops any word
    /// left empty. For example, "a  b\r\n c" gives ["a","b","c"]. Returns null when the variable is
    /// missing.
    /// </summary>
    public string[] GetWords(string variableName, string delimeter = " ", int from = 0, int to = -1)
    {
        string txt = GetValue(variableName, from, to);
        if (txt == null)
            return null;
        string[] items = txt.Split(new string[] { delimeter }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = items[i].Trim(new char[] { '\r', '\n', '\t' });
        }
        return items.Where((string path) => path != "").ToArray();
    }

    /// <summary>
    /// Returns the value of the first assignment named variableName, searching from the item
    /// holding line from up to, but not including, the item holding line to. A negative to searches
    /// to the end of the file. Returns null when nothing matches.
    /// </summary>
    public string GetValue(string variableName, int from = 0, int to = -1)
    {
        int fromItemIndex = 0;
        if (from > 0)
            fromItemIndex = FindLineIndex(from);
        int toItemIndex = Lines.Count;
        if (to >= 0)
            toItemIndex = FindLineIndex(to);
        for (int index = fromItemIndex; index < toItemIndex; index++)
        {
            MakefileLine item = Lines[index];
            if (item is Assignment && ((Assignment)item).Name == variableName)
            {
                return ((Assignment)item).GetValue();
            }
        }
        return null;
    }

    /// <summary>
    /// Replaces the first existing assignment only. It returns false and adds nothing when the
    /// variable is missing or items is null.
    /// </summary>
    public bool SetWordsVariable(string variable, string[] items, int lineLength)
    {
        if (items == null)
            return false;
        string result = FallbackUpdaters.b(items, lineLength);
        return SetValue(variable, result, 0, -1);
    }

    public bool SetJoinedVariable(string variableName, string[] items, string delimeter = " ", int from = 0, int to = -1)
    {
        if (items == null)
            return false;
        string newVal = string.Join(delimeter, items);
        return SetValue(variableName, newVal, from, to);
    }

    /// <summary>
    /// Uses the same item range as GetValue. The first match becomes old value + delimiter + value;
    /// for example, "a" with "b" gives "a b". Returns false when no assignment matches.
    /// </summary>
    public bool AppendToVariable(string variableName, string value, int from = 0, int to = -1, string delimeter = " ")
    {
        int fromItemIndex = 0;
        if (from > 0)
            fromItemIndex = FindLineIndex(from);

        int toItemIndex = Lines.Count;
        if (to >= 0)
            toItemIndex = FindLineIndex(to);

        for (int index = fromItemIndex; index < toItemIndex; index++)
        {
            MakefileLine item = Lines[index];
            if (item is Assignment && ((Assignment)item).Name == variableName.Trim())
            {
                ((Assignment)item).SetValueText(
                    ((Assignment)item).GetValue() +
                    delimeter +
                    value
                );
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the value of the first matching assignment inside the range, keeping its operator,
    /// spacing and comment. Returns false and adds nothing when the variable is missing.
    /// </summary>
    public bool SetValue(string variableName, string value, int from = 0, int to = -1)
    {
        // A value ending in an odd number of backslashes would join the next line when written
        // out, so one more backslash is added. For example, "C:\dir\" becomes "C:\dir\\".
        if (MakefileLine.EndsWithContinuation(value))
            value += "\\";

        int fromItemIndex = 0;
        if (from > 0)
            fromItemIndex = FindLineIndex(from);
        int toItemIndex = Lines.Count;
        if (to >= 0)
            toItemIndex = FindLineIndex(to);

        for (int index = fromItemIndex; index < toItemIndex; index++)
        {
            Assignment item = Lines[index] as Assignment;
            if (item != null && item.Name == variableName.Trim())
            {
                item.SetValueText(value);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the first assignment with this name, or appends a new line using the given
    /// operator. A null name or value does nothing.
    /// </summary>
    public void SetOrAddVariable(string variable, string value, AssignmentOperator type)
    {
        if (value == null || variable == null)
            return;

        if (!SetValue(variable, value, 0, -1))
            InsertLine(new Assignment(variable, value, type, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
    }

    protected void AppendLine(MakefileLine _item)
    {
        InsertLine(_item, LastLineNumber + 1);
    }

    protected void InsertLine(MakefileLine _item, int _displayPos)
    {
        int firstIndex = FindLineIndex(_displayPos);
        // The first item added to an empty list is preceded by a generated-by header comment, so
        // the new item's position moves down one line.
        if (firstIndex == 0 && Lines.Count == 0)
        {
            Lines.Insert(0, new CommentLine("# Generated by VisualGDB", 0, 0));
            firstIndex++;
            _displayPos++;
        }
        _item.StartLine = _displayPos;
        _item.EndLine = _displayPos;

        Lines.Insert(firstIndex, _item);

        for (int index = firstIndex + 1; index < Lines.Count; index++)
        {
            Lines[index].StartLine++;
            Lines[index].EndLine++;
        }
    }

    /// <summary>
    /// Searches backward from the item holding line from and returns the StartLine of the nearest
    /// item whose text starts with str. Returns -1 when none matches or the list is empty.
    /// </summary>
    public int FindLineStartingWith(string str, int from = 0)
    {
        from = Math.Min(FindLineIndex(from), Lines.Count - 1);
        for (int j = from; j >= 0; j--)
        {
            if (Lines[j].ToString().StartsWith(str))
            {
                return Lines[j].StartLine;
            }
        }
        return -1;
    }

    /// <summary>
    /// Used when an assignment rebuilds its text. Simple maps to ":=", and unknown values fall back
    /// to "=".
    /// </summary>
    public static string OperatorText(AssignmentOperator type)
    {
        switch (type)
        {
            case AssignmentOperator.Recursive:
                return "=";
            case AssignmentOperator.Simple:
                return ":=";
            case AssignmentOperator.Append:
                return "+=";
            case AssignmentOperator.Conditional:
                return "?=";
            default:
                return "=";
        }
    }

    public static string DirectiveKeyword(DirectiveKind kind)
    {
        switch (kind)
        {
            case DirectiveKind.IfEq:
                return "ifeq";
            case DirectiveKind.IfNotEq:
                return "ifneq";
            case DirectiveKind.IfDef:
                return "ifdef";
            case DirectiveKind.IfNotDef:
                return "ifndef";
            case DirectiveKind.Else:
                return "else";
            case DirectiveKind.EndIf:
                return "endif";
            case DirectiveKind.Define:
                return "define";
            case DirectiveKind.Undefine:
                return "undefine";
            case DirectiveKind.EndDefine:
                return "endef";
            case DirectiveKind.Include:
                return "include";
            case DirectiveKind.OptionalInclude:
                return "-include";
            case DirectiveKind.SoftInclude:
                return "sinclude";
            default:
                return "";
        }
    }

    /// <summary>
    /// An item counts as content when its text is not empty and does not start with '#' after
    /// trimming.
    /// </summary>
    private bool IsContentLine(int index)
    {
        return !string.IsNullOrEmpty(Lines[index].ToString()) && !Lines[index].ToString().Trim().StartsWith("#");
    }

    /// <summary>
    /// Removes the backslash before each line break, so a joined value holds plain line breaks.
    /// Assignment.BuildText puts the backslashes back when the text is rebuilt.
    /// </summary>
    static string RemoveStandaloneEscape(string str)
    {
        return str.Replace("\\\r", "\r").Replace("\\\n", "\n");
    }

    /// <summary>
    /// Base for every parsed item. It keeps the original text together with its split into indent,
    /// code and comment. StartLine and EndLine are inclusive physical line indices starting at 0,
    /// and they are updated by InsertLine and RemoveModuleBlock.
    /// </summary>
    public abstract class MakefileLine
    {
        protected string content;
        /// <summary>
        /// The text after the indent with the comment removed. Subclasses parse this, so a '#'
        /// comment never affects how a line is parsed.
        /// </summary>
        public string Code;
        /// <summary>
        /// The text after the first unescaped '#', without the '#' itself. It is null when there is
        /// no comment and empty for a line that ends with a bare '#'.
        /// </summary>
        public string Comment;
        public int StartLine;
        public int EndLine;

        /// <summary>
        /// Setting this splits the text again: first the leading whitespace into Indent, then the
        /// comment off the rest. Null is stored as an empty string.
        /// </summary>
        public string RawText
        {
            get { return content; }
            set
            {
                content = value ?? "";
                Indent = SplitIndent(content, out Code);
                Comment = SplitComment(Code, out Code);
            }
        }
        public string Indent = "";

        public MakefileLine(string _Text, int Start, int End)
        {
            StartLine = Start;
            EndLine = End;
            RawText = _Text;
        }

        /// <summary>
        /// Leaves RawText null, so ToString builds the text from the item's fields until a value is
        /// set.
        /// </summary>
        public MakefileLine(int Start, int End)
        {
            StartLine = Start;
            EndLine = End;
        }

        public bool StartsWithText(string text)
        {
            return ToString().StartsWith(text);
        }

        protected virtual string BuildText()
        {
            return Indent + Code + CommentSuffix();
        }

        /// <summary>
        /// Returns the leading whitespace and outputs the rest. For example, "  x = 1" gives "  "
        /// and "x = 1". A line that is only whitespace returns all of it and outputs "".
        /// </summary>
        public static string SplitIndent(string fullText, out string resultText)
        {
            string beginning = "";
            resultText = fullText;
            if (string.IsNullOrEmpty(fullText))
                return beginning;
            resultText = fullText.TrimStart();
            if (resultText.Length == 0)
                beginning = fullText;
            else if (resultText.Length < fullText.Length && fullText.IndexOf(resultText) >= 0)
                beginning = fullText.Substring(0, fullText.Length - resultText.Length);
            return beginning;
        }

        /// <summary>
        /// Mirror of SplitIndent for trailing whitespace. For example, "a  " returns "  " and
        /// outputs "a".
        /// </summary>
        public static string SplitTrailingSpace(string fullText, out string resultText)
        {
            string ending = "";
            resultText = fullText;
            if (string.IsNullOrEmpty(fullText))
                return ending;
            resultText = fullText.TrimEnd();
            if (resultText.Length == 0)
                ending = fullText;
            else if (resultText.Length < fullText.Length)
                ending = fullText.Substring(resultText.Length);
            return ending;
        }

        public static bool IsCountedAsEmpty(string value)
        {
            return false;
        }

        /// <summary>
        /// Counts the backslashes at the end, ignoring trailing whitespace. An odd count is a
        /// continuation and an even count is escaped backslashes. For example, "a \" gives true and
        /// "a\\" gives false.
        /// </summary>
        internal static bool EndsWithContinuation(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            text = text.TrimEnd();
            if (text.Length != 0 && text[text.Length - 1] == '\\')
            {
                int backslashes = 0;
                for (int i = text.Length - 1; i >= 0; i--)
                {
                    if (text[i] != '\\')
                        break;
                    backslashes++;
                }
                return backslashes % 2 != 0;
            }
            return false;
        }

        /// <summary>
        /// Joins following physical lines with CRLF while the current one ends in a continuation,
        /// and returns the index of the last line used. A backslash on the final line of the array
        /// cannot pull in anything more.
        /// </summary>
        public static int ReadLogicalLine(int _i, ref string[] _itemText, out string _addText)
        {
            _addText = _itemText[_i];
            int i = _i;
            while (i + 1 < _itemText.Length && EndsWithContinuation(_itemText[i]))
            {
                i++;
                _addText = _addText + NewLine + _itemText[i];
            }
            return i;
        }

        /// <summary>
        /// Gives "#" followed by the comment, "#" alone for an empty comment, or "" when there is
        /// no comment.
        /// </summary>
        protected string CommentSuffix()
        {
            if (Comment == null)
                return "";
            return "#" + Comment;
        }

        /// <summary>
        /// Finds the first '#' that is preceded by an even number of backslashes. For example, in
        /// "A = a\#b # c" the '#' at index 6 has one backslash before it and is skipped, so code is
        /// "A = a\#b " and comment is " c". A '#' at index 0 makes the whole text a comment.
        /// </summary>
        protected static string SplitComment(string text, out string code)
        {
            string comment = null;
            int hashIndex = text.IndexOf('#');
            if (hashIndex > 0)
            {
                int position = hashIndex;
                while (position >= 0 && position < text.Length)
                {
                    int backslashCount = 0;
                    while (position > 0 && text[position - 1] == '\\')
                    {
                        position--;
                        backslashCount++;
                    }
                    if (backslashCount % 2 == 0)
                        break;
                    hashIndex = position = text.IndexOf('#', hashIndex + 1);
                }
            }
            if (hashIndex >= 0)
            {
                code = text.Substring(0, hashIndex);
                if (hashIndex + 1 < text.Length)
                    comment = text.Substring(hashIndex + 1);
                else
                    comment = "";
            }
            else
                code = text;
            return comment;
        }

        /// <summary>
        /// Parsed items return their text exactly as read until it is replaced. Items built from
        /// fields render through BuildText.
        /// </summary>
        public override string ToString()
        {
            if (RawText == null)
                return BuildText();
            return RawText;
        }
    }

    /// <summary>
    /// Keeps the name, operator, spacing and value separately so that SetValueText can change the
    /// value and keep the rest of the line's layout.
    /// </summary>
    public class Assignment : MakefileLine
    {
        public readonly AssignmentOperator Operator;
        public readonly string Name = "";
        /// <summary>
        /// nameSpacing is the whitespace between the name and the operator, valuePrefix the
        /// whitespace after the operator, and trailingSpace the whitespace after the value. For
        /// example, "CFLAGS  := -O2 " gives "  ", " " and " ".
        /// </summary>
        private readonly string nameSpacing = "";
        protected string valuePrefix = "";
        private readonly string trailingSpace = "";
        private string value = "";

        /// <summary>
        /// Parses Code. The first '=' is the operator position, and the character before it picks
        /// the operator.
        /// </summary>
        public Assignment(string fullText, int Start, int End) : base(fullText, Start, End)
        {
            string text = Code;
            int indexofAssign = text.IndexOf('=');
            string varName = null;
            if (indexofAssign >= 0)
            {
                if (indexofAssign > 0)
                {
                    bool found = false;
                    // If the character before '=' is ':', '?' or '+', it is part of the operator
                    // and is not part of the name. For example, "X ?= 1" gives Name "X" and the
                    // Conditional operator, while "X = 1" gives Recursive.
                    foreach (KeyValuePair<char, AssignmentOperator> pair in OperatorChars)
                    {
                        if (text[indexofAssign - 1] == pair.Key)
                        {
                            varName = text.Substring(0, indexofAssign - 1);
                            Operator = pair.Value;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        Operator = AssignmentOperator.Recursive;
                        varName = text.Substring(0, indexofAssign);
                    }
                }
                Name = varName.Trim();
                if (varName.Length > Name.Length)
                    nameSpacing = varName.Substring(Name.Length);
                else
                    nameSpacing = "";

                // The value is the text after '=' with its leading and trailing whitespace split
                // off. Both the value and the whitespace are kept so the line can be rebuilt the
                // same way.
                string sourceString = text.Substring(indexofAssign + 1);
                int firstSpaceCount = 0;
                for (; firstSpaceCount < sourceString.Length; firstSpaceCount++)
                {
                    if (!char.IsWhiteSpace(sourceString[firstSpaceCount]))
                        break;
                }
                int backSpaceCount = 0;
                for (; backSpaceCount < sourceString.Length - firstSpaceCount; backSpaceCount++)
                {
                    if (!char.IsWhiteSpace(sourceString[sourceString.Length - 1 - backSpaceCount]))
                        break;
                }
                value = RemoveStandaloneEscape(sourceString.Substring(firstSpaceCount, sourceString.Length - firstSpaceCount - backSpaceCount));
                valuePrefix = sourceString.Substring(0, firstSpaceCount);
                trailingSpace = sourceString.Substring(sourceString.Length - backSpaceCount, backSpaceCount);
            }
        }

        /// <summary>
        /// Builds an assignment from parts for insertion. A name without trailing spacing gets one
        /// space before the operator. RawText stays null, so the text is rendered by BuildText.
        /// </summary>
        public Assignment(string name, string value, AssignmentOperator type, int lineStart, int lineEnd) : base(lineStart, lineEnd)
        {
            string text = name;
            Name = text.Trim();
            if (text.Length > Name.Length)
                nameSpacing = text.Substring(Name.Length);
            else
                nameSpacing = " ";

            string sourceString = value;
            int firstSpaceCount = 0;
            for (; firstSpaceCount < sourceString.Length; firstSpaceCount++)
            {
                if (!char.IsWhiteSpace(sourceString[firstSpaceCount]))
                    break;
            }
            int backSpaceCount = 0;
            for (; backSpaceCount < sourceString.Length - firstSpaceCount; backSpaceCount++)
            {
                if (!char.IsWhiteSpace(sourceString[sourceString.Length - 1 - backSpaceCount]))
                    break;
            }
            this.value = RemoveStandaloneEscape(sourceString.Substring(firstSpaceCount, sourceString.Length - firstSpaceCount - backSpaceCount));
            valuePrefix = sourceString.Substring(0, firstSpaceCount);
            trailingSpace = sourceString.Substring(sourceString.Length - backSpaceCount, backSpaceCount);
            Operator = type;
        }

        /// <summary>
        /// A null or empty list writes an empty value, and the assignment line itself stays. Items
        /// are joined with single spaces.
        /// </summary>
        public void SetFromList(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                SetValueText(null);
                return;
            }
            string j = string.Join(" ", values.ToArray());
            SetValueText(j);
        }

        public void SetFromArray(string[] values)
        {
            if (values == null || values.Length == 0)
            {
                SetValueText(null);
                return;
            }
            string j = string.Join(" ", values);
            SetValueText(j);
        }

        /// <summary>
        /// Trims the new value, makes sure at least one space follows the operator, and re-renders
        /// RawText. The comment is carried into the new text through CommentSuffix, and a null
        /// value becomes empty.
        /// </summary>
        public void SetValueText(string newValue)
        {
            if (newValue == null)
                newValue = "";
            value = newValue.Trim();
            if (string.IsNullOrEmpty(valuePrefix))
                valuePrefix = " ";
            RawText = BuildText();
        }

        public List<string> ToList()
        {
            return new List<string>(GetWords());
        }

        /// <summary>
        /// Splits on all whitespace, including line breaks, so a value that runs over several lines
        /// is returned as one flat word list.
        /// </summary>
        public string[] GetWords()
        {
            if (string.IsNullOrEmpty(value))
                return new string[0];
            return value.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetValue()
        {
            if (value == null)
                return null;
            return value;
        }

        /// <summary>
        /// Rebuilds the full line from its saved parts. A value that holds line breaks gets a
        /// continuation backslash before each break that does not already have one.
        /// </summary>
        protected override string BuildText()
        {
            string valueText;
            if (!value.Contains("\n"))
            {
                valueText = value;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                int num = 0;
                int i = value.IndexOf('\n');
                while (i != -1)
                {
                    // Takes one line of the value including its line break. A backslash goes
                    // before "\r\n" only if the line does not already end with one.
                    string lineStr2 = value.Substring(num, (i - num) + 1);
                    num = i + 1;
                    string str2 = lineStr2.TrimEnd(new char[] { '\r', '\n' });
                    if (!str2.EndsWith("\\"))
                        lineStr2 = str2 + "\\" + lineStr2.Substring(str2.Length);
                    builder.Append(lineStr2);
                    i = value.IndexOf('\n', num + 1);
                }
                builder.Append(value.Substring(num));
                valueText = builder.ToString();
            }
            return Indent + Name + nameSpacing + OperatorText(Operator) + valuePrefix + valueText + trailingSpace + CommentSuffix();
        }

        /// <summary>
        /// A line is an assignment only if '=' is not the first character, the name before the
        /// operator is not empty and has no inner space, the line does not start with a quote, and a leading '$' is
        /// only allowed as a "$(" variable reference in the name. For "$(X) := 1", the result is
        /// true.
        /// </summary>
        public static bool IsVariableLine(string fullText)
        {
            if (string.IsNullOrEmpty(fullText))
                return false;
            int indexOfAssignmentSpacer = fullText.IndexOf("=");
            bool hasSpaceInName = false;
            if (indexOfAssignmentSpacer > 0)
            {
                foreach (KeyValuePair<char, AssignmentOperator> pair in OperatorChars)
                {
                    if (fullText[indexOfAssignmentSpacer - 1] == pair.Key)
                    {
                        indexOfAssignmentSpacer--;
                        break;
                    }
                }
                hasSpaceInName = fullText.Substring(0, indexOfAssignmentSpacer).Trim().IndexOf(" ") >= 0;
            }
            if (indexOfAssignmentSpacer > 0 && fullText.Substring(0, indexOfAssignmentSpacer).Trim().Length > 0 && !hasSpaceInName && !fullText.TrimStart().StartsWith("\"") && !fullText.TrimStart().StartsWith("'"))
            {
                if (!fullText.StartsWith("$"))
                    return true;
                if (fullText.Substring(0, indexOfAssignmentSpacer).Trim().StartsWith("$("))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The characters that, placed just before '=', form a two-character operator.
        /// </summary>
        private static readonly Dictionary<char, AssignmentOperator> OperatorChars = new Dictionary<char, AssignmentOperator>() { { ':', AssignmentOperator.Simple }, { '?', AssignmentOperator.Conditional }, { '+', AssignmentOperator.Append } };
    }

    /// <summary>
    /// A line of the form "targets: prerequisites", split at the first ':'. BuildText joins the two
    /// parts again with a single ':'.
    /// </summary>
    internal class Rule : MakefileLine
    {
        public string Targets
        {
            get { return targetsText; }
        }

        public string Prerequisites
        {
            get { return prerequisitesText; }
        }

        protected string targetsText = "";
        protected string prerequisitesText = "";

        public Rule(string _Text, int Start, int End) : base(_Text, Start, End)
        {
            string text = Code;
            int indexOf = text.IndexOf(':');
            if (indexOf >= 0)
            {
                targetsText = text.Substring(0, indexOf);
                if (indexOf + 1 < text.Length)
                    prerequisitesText = text.Substring(indexOf + 1);
            }
        }

        protected override string BuildText()
        {
            return Indent + targetsText + ":" + prerequisitesText + CommentSuffix();
        }

        /// <summary>
        /// Lines starting with a tab are never rules. A '=' before the first ':' makes the line an
        /// assignment. A ':' directly followed by '=' is ":=". For example, "all: main.o" gives
        /// true and "A := b" gives false.
        /// </summary>
        public static bool IsRuleLine(string fullText)
        {
            if (string.IsNullOrEmpty(fullText))
                return false;
            if (fullText.StartsWith("\t"))
                return false;
            int indexOf = fullText.IndexOf(':');
            int indexOf2 = fullText.IndexOf('=');
            if (indexOf2 >= 0 && indexOf2 < indexOf)
                return false;
            if (indexOf >= 0)
            {
                if (indexOf + 1 == fullText.Length || fullText[indexOf + 1] != '=')
                    return true;
            }
            return false;
        }
    }

    internal class RecipeLine : MakefileLine
    {
        public RecipeLine(string _Text, int Start, int End) : base(_Text, Start, End)
        {
        }

        /// <summary>
        /// Plain prefix match. ParseMakefile passes the current .RECIPEPREFIX, so with "&gt;" a
        /// line like "&gt;gcc x.c" is a recipe after a rule.
        /// </summary>
        public static bool StartsWithPrefix(string fullText, string recipePrefix = "\t")
        {
            if (string.IsNullOrEmpty(fullText))
                return false;
            return fullText.StartsWith(recipePrefix);
        }
    }

    internal class CommentLine : MakefileLine
    {
        public CommentLine(string _Text, int Start, int End) : base(_Text, Start, End)
        {
        }

        protected override string BuildText()
        {
            return Indent + CommentSuffix();
        }

        /// <summary>
        /// True for lines that are empty, only whitespace, or start with '#' after leading
        /// whitespace. Null gives false.
        /// </summary>
        public static bool IsBlankOrComment(string fullText)
        {
            if (fullText == null)
                return false;
            if (fullText.Trim() == "")
                return true;
            return fullText.TrimStart().StartsWith("#");
        }
    }

    /// <summary>
    /// A conditional, define or include line, kept as its keyword, the spacing after it, the
    /// argument and trailing whitespace.
    /// </summary>
    internal class Directive : MakefileLine
    {
        protected DirectiveKind kind;
        private readonly string spacing = "";
        private readonly string trailingSpace = "";
        protected string argument = "";

        public Directive(string _Text, int Start, int End) : base(_Text, Start, End)
        {
            // Checks every keyword in enum order and keeps the argument that follows the last one
            // that matches the start of Code.
            foreach (DirectiveKind directiveKind in Enum.GetValues(typeof(DirectiveKind)))
            {
                string keyword = DirectiveKeyword(directiveKind);
                if (Code.StartsWith(keyword))
                {
                    kind = directiveKind;
                    argument = Code.Substring(keyword.Length);
                }
            }
            // The spacing is split off the argument so that GetArgument returns a bare
            // "$(CLEAR_VARS)". An argument with no leading space is given a single space for
            // rebuilding.
            spacing = SplitIndent(argument, out argument);
            if (string.IsNullOrEmpty(spacing))
                spacing = " ";
            trailingSpace = SplitTrailingSpace(argument, out argument);
            if (trailingSpace == null)
                trailingSpace = "";
        }

        public string GetArgument()
        {
            return argument;
        }

        public DirectiveKind GetKind()
        {
            return kind;
        }

        protected override string BuildText()
        {
            return Indent + DirectiveKeyword(kind) + spacing + argument + trailingSpace + CommentSuffix();
        }

        /// <summary>
        /// A keyword must be followed by a space. For example, "include x.mk" matches, but a line
        /// holding only "endif" does not match here.
        /// </summary>
        public static bool IsDirectiveLine(string fullText)
        {
            if (string.IsNullOrEmpty(fullText))
                return false;
            string text = fullText.TrimStart();
            foreach (DirectiveKind directiveKind in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (text.StartsWith(DirectiveKeyword(directiveKind) + " "))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Fallback for logical lines that no other kind accepts. These are saved exactly as read.
    /// </summary>
    internal class TextLine : MakefileLine
    {
        public TextLine(string _Text, int Start, int End) : base(_Text, Start, End)
        {
        }

        public static bool AlwaysMatches(string fullText)
        {
            return true;
        }
    }

    /// <summary>
    /// Matched to text by OperatorChars when parsing and by OperatorText when rendering.
    /// </summary>
    public enum AssignmentOperator
    {
        Recursive,
        Append,
        Conditional,
        Simple,
    }

    /// <summary>
    /// IsDirectiveLine and the Directive constructor go through these members in declaration order,
    /// using DirectiveKeyword for the text of each one.
    /// </summary>
    public enum DirectiveKind
    {
        IfEq,
        IfNotEq,
        IfDef,
        IfNotDef,
        Else,
        EndIf,
        Undefine,
        Define,
        EndDefine,
        OptionalInclude,
        SoftInclude,
        Include,
    }
}
