/*
 * Acts as the project-tree adapter for Arduino projects. It decides where added, renamed or
 * deleted files go, depending on whether the target is a sketch (u63) or a library (kg2), and
 * records them in project.d1 as RootSketchFolder entries or OtherFiles. It also opens the library,
 * platform and library-properties windows. ManageLibraries and CreateLibrary both end in
 * UpdateSketchIncludes, which edits the current target's sketch lines in place to insert or drop
 * #include directives. The project, sketchResolver and pathCollector fields are set once in the
 * constructor and shared by every member, the last two only by CreateVariableSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>Adapter for Arduino projects.</summary>
internal class ArduinoLibraryManager : l24
{
    /// <summary>
    /// Created empty in the constructor and handed, together with sketchResolver, to the base
    /// variable-source factory in CreateVariableSource.
    /// </summary>
    private readonly jb pathCollector;
    private readonly lw3 project;
    /// <summary>
    /// Built from the same project wrapper that is passed to the base constructor.
    /// </summary>
    private readonly oy2 sketchResolver;

    /// <summary>Creates a new instance of the adapter.</summary>
    /// <param name="project">The main project wrapper class.</param>
    public ArduinoLibraryManager(lw3 project) : base(project)
    {
        this.pathCollector = new jb();
        this.project = project;
        this.sketchResolver = new oy2(project);
    }

    /// <summary>Determines whether a file name belongs to a C/C++ project (excluding assembler).</summary>
    /// <param name="path"> File name or extension. </param>
    /// <returns><c>true</c> if file is C or C++; <c>false</c> otherwise. </returns>
    private static bool IsCOrCppFile(string path)
    {
        // The extension is lowercased first, so "Main.CPP" matches. Headers, ".ino" and assembler
        // extensions all return false.
        string extension = h93.j(path).ToLower();
        return extension == ".c" || extension == ".cxx" || extension == ".cpp";
    }

    /// <summary>Physically adds multiple files to the Arduino project (may ask the user about extra steps).</summary>
    /// <param name="file">The project item that will be used as a target.</param>
    /// <param name="paths">Full paths to the files to add.</param>
    /// <param name="context">Additional context of the operation.</param>
    /// <param name="folder">A virtual folder that will hold the sketch files (if applicable).</param>
    /// <param name="EventType">Flags controlling the operation.</param>
    public override void AddFiles(s43 file, SourcePath[] paths, zu1 context, VirtualSourceFolder folder, ir EventType = ir.c)
    {
        // Collects the sketch-relative paths of source files that are not directly inside the
        // sketch directory; they are reported to the user at the end instead of being added.
        List<string> skippedFiles = new List<string>();
        List<SourcePath> to_add = new List<SourcePath>();
        // For a sketch target, paths are sorted into .ino files, C/C++ sources and any other
        // files, and each kind is recorded differently in the project settings. project.z() is
        // also called here, and again at the end of RenameFile.
        if (file is u63)
        {
            ((zj1)project).z();
            // projectDir is anchored at the directory holding project.s3. to_move is anchored at
            // b1.b, which the closing message names as the one directory that must hold all
            // sketches and sources.
            PathMapper projectDir = new PathMapper(Path.GetDirectoryName(project.s3), vy.d);
            PathMapper to_move = new PathMapper(((zj1)project).b1.b, vy.d);
            foreach (SourcePath reference in paths)
            {
                // Only .ino and C/C++ files must live in the sketch directory; every other
                // extension falls through to the OtherFiles branch below.
                if (reference.b(".ino", false) || IsCOrCppFile(reference.e))
                {
                    SourcePath relativePath = reference.o(to_move);
                    // A separator in the relative path means the file is not directly in the
                    // sketch directory. For example, "sub/a.cpp" or "..\\a.cpp" is skipped, while
                    // "a.cpp" passes.
                    if (relativePath.a.IndexOfAny(new char[] { '\\', '/' }) != -1)
                    {
                        skippedFiles.Add(relativePath.a);
                        continue;
                    }
                    if (reference.b(".ino", false))
                    {
                        // The .ino path is kept relative to the sketch directory and registered in
                        // the given folder or the root sketch folder, unless PathComparer already
                        // finds it there.
                        to_add.Add(relativePath);
                        VirtualSourceFolder virtualSourceFolder = folder ?? project.d1.RootSketchFolder;
                        if (!virtualSourceFolder.Files.Contains<string>(relativePath.a, VirtualSourceFolder.PathComparer.Instance))
                        {
                            virtualSourceFolder.Files.Add(relativePath.a);
                        }
                        continue;
                    }
                    else
                    {
                        // C/C++ sources are re-expressed against the project directory before
                        // being handed on.
                        to_add.Add(relativePath.o(projectDir));
                        continue;
                    }
                }
                else
                {
                    // The OtherFiles key is computed from the full path against the project
                    // directory. A file whose key is already listed is neither re-added to the
                    // list nor passed on in to_add.
                    string otherFile = projectDir.b(reference.m);
                    if (!project.d1.OtherFiles.Contains(otherFile))
                    {
                        to_add.Add(reference.o(projectDir));
                        project.d1.OtherFiles.Add(otherFile);
                    }
                }
            }
        }
        else if (file is kg2)
        {
            var librarySourceDir = (file as kg2).d;
            // A nullable flag, so the user is asked at most once per call; the first answer is
            // reused for every later external file.
            bool? copyExternalSources = null;
            for (int i = 0; i < paths.Length; i++)
            {
                SourcePath relativePath = paths[i].o(librarySourceDir);
                // A relative path beginning with ".." lies outside the library's source directory,
                // for example "..\\shared\\x.cpp".
                if (relativePath.a.StartsWith(".."))
                {
                    if (!copyExternalSources.HasValue)
                    {
                        copyExternalSources = ub.j(string.Format("Arduino libraries cannot contain sources outside their source directory. Would you like to copy the external sources to {0}?", librarySourceDir));
                    }
                    if (!copyExternalSources.Value)
                    {
                        // When the user declines, external files are left out of to_add entirely.
                        continue;
                    }
                    // The copy goes into the library source directory under relativePath.e.
                    // File.Copy without overwrite throws if that file already exists. paths[i] is
                    // then replaced, so the caller's array holds the copied paths afterwards.
                    SourcePath copiedFile = librarySourceDir.a(relativePath.e);
                    File.Copy(relativePath.m, copiedFile.m);
                    paths[i] = copiedFile;
                }
                to_add.Add(paths[i]);
            }
        }
        else
        {
            // Any other target type, including null, aborts before anything is handed on; for null
            // the type text in the message is empty.
            throw new Exception("Invalid target type " + file?.GetType());
        }
        {
            // Shared tail for both target types: the accepted paths go to q under the target's
            // folder, and project.y1 runs before any warning about skipped files is shown.
            string itemPath = GetItemPath(file);
            this.q(itemPath, to_add);
            project.y1();
            // The warning is suppressed whenever the ir.a bit is set in EventType.
            if (skippedFiles.Count > 0 && (EventType & ir.a) == 0)
            {
                ub.u("The following files could not be added to the project:\r\n\t" + string.Join("\r\n\t", skippedFiles.ToArray()) + "\r\nThe Arduino build system requires all sketches and sources to be in the same directory (" + ((zj1)project).b1.b + ").");
            }
        }
    }

    /// <summary>Physically deletes or renames the directory behind a source folder.</summary>
    /// <param name="entry">The folder entry to delete or rename.</param>
    /// <param name="folderName">The name of the folder.</param>
    /// <param name="newName">The new name of the folder or <c>null</c> to delete it.</param>
    /// <param name="allFiles">The full list of available files.</param>
    /// <param name="flag">Additional option of the operation.</param>
    protected override void MoveFolder(cr<StateFiles, va3.ImageIndex, s43>.e entry, string folderName, string newName, SourcePath[] allFiles, bool flag)
    {
        // The physical directory is resolved through project.m3 from the entry's d value.
        string containingDirectory = project.m3(entry.d).b;
        if (newName == null)
        {
            // A null newName means delete: the directory is passed to StreamUtilities.b and
            // nothing is moved.
            StreamUtilities.b(containingDirectory);
            return;
        }
        // Directory.Move throws if the destination already exists.
        Directory.Move(containingDirectory, h93.m(containingDirectory, h93.o(newName)));
    }

    /// <summary>Determines the underlying filesystem folder for a project (if possible).</summary>
    /// <param name="target">The project item that will be used as a target.</param>
    /// <returns>The underlying filesystem folder for a project or <c>null</c> if the underlying folder is unknown.</returns>
    protected override string GetItemPath(s43 target)
    {
        // Sketch paths are normalised with Path.GetFullPath, library paths are returned unchanged,
        // and every other target yields null.
        u63 sketch = target as u63;
        if (sketch != null)
        {
            return Path.GetFullPath(sketch.FullPath);
        }
        kg2 library = target as kg2;
        if (library != null)
        {
            return library.FullPath;
        }
        return null;
    }

    /// <summary>Determines if a given file can be added to a target.</summary>
    /// <param name="item">An item copied from a source code folder or a project file.</param>
    /// <param name="itemType">Receives the type of the item.</param>
    /// <returns><c>true</c> if the file can be added to the project; <c>false</c> otherwise.</returns>
    public override bool TryGetItemType(cr<StateFiles, va3.ImageIndex, s43>.u1 item, out gm2 itemType)
    {
        // If the base check rejects the item, its itemType result is passed through unchanged.
        if (!base.TryGetItemType(item, out itemType))
        {
            return false;
        }
        // For sketches, only C/C++ sources get gm2.b; .ino files, headers and anything else get
        // gm2.c. In libraries every file gets gm2.b. Other target types keep the base value and
        // still return true.
        if (item.c is u63)
        {
            if (IsCOrCppFile(item.b))
            {
                itemType = gm2.b;
            }
            else
            {
                itemType = gm2.c;
            }
        }
        else if (item.c is kg2)
        {
            itemType = gm2.b;
        }
        return true;
    }

    /// <summary>Renames or removes an item and updates the references to it.</summary>
    /// <param name="item">The item that holds the file and its source directory.</param>
    /// <param name="newName">The new file name or <c>null</c> to remove the references.</param>
    /// <param name="IsPathKeywords">Additional option of the operation.</param>
    /// <param name="try_delete">Receives whether the physical file needs to be deleted.</param>
    protected override void RenameFile(cr<StateFiles, va3.ImageIndex, s43>.u1 item, string newName, bool IsPathKeywords, out bool try_delete)
    {
        tg3 targetItem = item.c;
        if (targetItem is u63)
        {
            PathMapper projectDir = new PathMapper(Path.GetDirectoryName(project.s3), vy.d);
            PathMapper sketchDir = new PathMapper(((zj1)project).b1.b, vy.d);
            // The extension is compared after lowercasing, so "Blink.INO" is handled as a sketch
            // file.
            if (h93.j(item.b).ToLower() == ".ino")
            {
                SourcePath underlyingFile = sketchDir.a(item.b);
                // .ino files are resolved against the sketch directory, and every reference in the
                // root sketch folder tree is renamed, or removed when newName is null.
                project.d1.RootSketchFolder.RemoveOrRenameAllReferencesToFileRecursively(underlyingFile.a, newName);
            }
            else
            {
                SourcePath relativeFile = projectDir.a(item.b);
                // The lookup compares with PathComparer and yields null when no entry matches; in
                // that case OtherFiles is left unchanged.
                int? index = project.d1.OtherFiles.IndexOf((string name) => VirtualSourceFolder.PathComparer.Instance.Equals(name, relativeFile.a));
                if (index.HasValue)
                {
                    if (newName != null)
                    {
                        // The entry is replaced by the path derived from relativeFile.l(newName),
                        // keeping its position in the list.
                        project.d1.OtherFiles[(int)index] = relativeFile.l(newName).a;
                    }
                    else
                    {
                        project.d1.OtherFiles.RemoveAt((int)index);
                    }
                }
            }
            // try_delete is false for both target types.
            try_delete = false;
            ((zj1)project).z();
        }
        else if (targetItem is kg2)
        {
            try_delete = false;
        }
        else
        {
            throw new Exception("Invalid target type " + targetItem?.GetType());
        }
        // The item itself is renamed only when a new name is given; removal leaves it to the
        // caller.
        if (newName != null)
        {
            item.h(newName, false);
        }
    }

    /// <summary>Opens the library manager for the Arduino project.</summary>
    public void ManageLibraries()
    {
        ArduinoLibrariesWindow arduinoLibrariesWindow = new ArduinoLibrariesWindow(project);
        // xw2.e1 returns a nullable result, so only an explicit true applies the changes; false or
        // null discards them.
        if (xw2.e1(arduinoLibrariesWindow) == true)
        {
            ArduinoLibrariesWindow.ControllerImpl.LibraryChange[] changes = arduinoLibrariesWindow.Controller.GetChanges();

            // Both queries are lazy and are enumerated inside UpdateSketchIncludes. Removed
            // libraries contribute only their SrcFolder, which is used to recognise includes that
            // must be deleted.
            IEnumerable<ArduinoCodeModel.BasicKnownLibrary> addedLibraries = from a in changes
                                                                             where a.Add
                                                                             select a.Library.ToBasicLibrary();

            IEnumerable<string> removedFolders = from a in changes
                                                 where !a.Add
                                                 select a.Library.SrcFolder;

            UpdateSketchIncludes(addedLibraries, removedFolders);
        }
    }

    /// <summary>Opens the platform manager for Arduino projects.</summary>
    public void ManagePlatforms()
    {
        ArduinoPlatformsWindow arduinoPlatformsWindow = new ArduinoPlatformsWindow(project);
        if (xw2.e1(arduinoPlatformsWindow) == true)
        {
            var boardWrapper = arduinoPlatformsWindow.Controller.GetChangedBoards();
            // Boards are keyed by FQN without regard to case, so two entries whose FQNs differ
            // only in case collapse into one.
            var dictionary = boardWrapper.ToOverridingDictionary((ArduinoPlatformsWindow.ControllerImpl.BoardWrapper a) => a.FQN, StringComparer.InvariantCultureIgnoreCase);
            var toAdd = new List<ri>();
            var toRemove = new List<ri>();
            foreach (var keyValue in dictionary)
            {
                // Checked boards are passed to project.o.g, which collects into toAdd; unchecked
                // ones go to project.o.d, which collects into toRemove.
                if (keyValue.Value.IsChecked)
                {
                    project.o.g(keyValue.Value.FQN, keyValue.Value.Name, keyValue.Value.GetDefaultProperties(), toAdd);
                }
                else
                {
                    project.o.d(keyValue.Value.FQN, toRemove);
                }
            }
            // Each distinct b value from the added entries is passed once to b_2. When xw2.u.c1 is
            // null, both this step and the k1 call below are skipped.
            var vendors = toAdd.Select(t => t.b).Distinct();
            foreach (var vendor in vendors)
            {
                xw2.u.c1?.u.b_2(vendor, null, false);
            }
            // The removed entries' b values form a case-insensitive set, and k1 receives a
            // predicate testing membership in it.
            var obsoleteVendors = toRemove.Select(t => t.b).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            var isObsoleteVendor = new Predicate<string>(obsoleteVendors.Contains);
            xw2.u.c1?.k1(isObsoleteVendor);
        }
    }

    /// <summary>Opens the library creation wizard.</summary>
    public void CreateLibrary()
    {
        // The first available folder becomes the default location (null when there are none), and
        // the full list is passed as a case-insensitive set.
        string[] availableLibraryFolders = project.d();
        ArduinoLibraryPropertiesWindow.ControllerImpl controllerImpl = new ArduinoLibraryPropertiesWindow.ControllerImpl(availableLibraryFolders.FirstOrDefault(), true, null, availableLibraryFolders.ToHashSet(StringComparer.InvariantCultureIgnoreCase))
        {
            LibraryName = "NewLibrary",
            Author = Environment.UserName,
            Version = "0.0.1",
            Maintainer = Environment.UserName,
            Sentence = "A basic library created with VisualGDB",
            Category = "Other"
        };
        ArduinoLibraryPropertiesWindow visualGDBPropertyEditor = new ArduinoLibraryPropertiesWindow(controllerImpl);
        // The handler throws when the target directory already exists or no header name is given.
        visualGDBPropertyEditor.ValidateSettings += delegate (object sender, EventArgs e)
        {
            if (Directory.Exists(controllerImpl.FinalDirectory))
            {
                throw new Exception(controllerImpl.FinalDirectory + " already exists");
            }
            if (string.IsNullOrEmpty(controllerImpl.MainHeaderFile))
            {
                throw new Exception("Please specify the header file name");
            }
        };
        if (xw2.e1(visualGDBPropertyEditor) == true)
        {
            // The library is laid out as FinalDirectory/library.properties plus a src subfolder
            // holding the main header and, if requested, a source file that includes it.
            string srcDir = Path.Combine(controllerImpl.FinalDirectory, "src");
            Directory.CreateDirectory(srcDir);
            // Each entry from BuildFinalDictionary becomes one "key=value" line.
            File.WriteAllLines(Path.Combine(controllerImpl.FinalDirectory, "library.properties"), controllerImpl.BuildFinalDictionary().Select((KeyValuePair<string, string> info) => info.Key + "=" + info.Value).ToArray<string>());
            string headerFile = Path.Combine(srcDir, controllerImpl.MainHeaderFile);
            File.WriteAllText(headerFile, "#pragma once\r\n\r\n//TODO: add your function declarations here\r\n");
            if (controllerImpl.HasMainSourceFile)
            {
                File.WriteAllText(Path.Combine(srcDir, controllerImpl.MainSourceFile), "#include \"" + controllerImpl.MainHeaderFile + "\"\r\n\r\n//TODO: add your code here\r\n");
            }
            // project.s1 receives the parent directory only when the new library is outside the
            // standard library path.
            if (controllerImpl.IsOutsideStandardLibraryPath)
            {
                project.s1(controllerImpl.ParentDirectory);
            }
            // The new library goes through the same include update as ManageLibraries, with no
            // removals. Its headers come from an "includes" key in the library.properties just
            // written, or else from every .h file in srcDir.
            this.UpdateSketchIncludes(new ArduinoCodeModel.BasicKnownLibrary[]
            {
                new ArduinoCodeModel.BasicKnownLibrary
                {
                    Folder = controllerImpl.FinalDirectory,
                    SrcFolder = srcDir
                }
            }, null);
            project.e2.f2_2(new y4(headerFile), true);
        }
    }

    /// <summary>Lets the user edit the <c>library.properties</c> file of a library and writes the changed values back.</summary>
    /// <param name="library">The library whose properties are edited.</param>
    public void UpdatePropertiesFile(ArduinoCodeModel.Library library)
    {
        string expectedPropertiesFile = library.ExpectedPropertiesFile;
        if (!File.Exists(expectedPropertiesFile))
        {
            throw new Exception(expectedPropertiesFile + " does not exist!");
        }
        // The current values from ci1.a seed the editor.
        Dictionary<string, string> existingProperties = ci1.a(expectedPropertiesFile);
        ArduinoLibraryPropertiesWindow.ControllerImpl controllerImpl = new ArduinoLibraryPropertiesWindow.ControllerImpl(null, false, existingProperties, null);
        if (xw2.e1(new ArduinoLibraryPropertiesWindow(controllerImpl)) == true)
        {
            Dictionary<string, string> props = controllerImpl.BuildFinalDictionary();
            List<string> lines = File.ReadAllLines(expectedPropertiesFile).ToList();
            // Matching key lines are rewritten in place, so comments, ordering and unknown keys
            // survive. Each matched key is removed from props, leaving only keys that have no line
            // yet. Lines for which bz2.b gives a null key or value stay as they are.
            for (int i = 0; i < lines.Count; i++)
            {
                KeyValuePair<string, string> keyValue = bz2.b(lines[i], '=', null, null);
                if (keyValue.Key != null && keyValue.Value != null && props.TryGetValue(keyValue.Key, out string newValue))
                {
                    lines[i] = string.Concat(new string[] { keyValue.Key, "=", newValue });
                    props.Remove(keyValue.Key);
                }
            }
            var endOfLine = lines.Count;
            // Trailing empty lines are skipped so that new keys land before them. For example,
            // ["name=A", "version=1", "", ""] gives endOfLine = 2.
            while (endOfLine > 0 && lines[endOfLine - 1] == "")
            {
                endOfLine--;
            }
            // i2 is never advanced, so each new key is inserted at the same index and ends up
            // before the ones inserted earlier.
            int i2 = endOfLine;
            foreach (KeyValuePair<string, string> keyValuePair2 in props)
            {
                lines.Insert(i2, keyValuePair2.Key + "=" + keyValuePair2.Value);
            }
            File.WriteAllLines(expectedPropertiesFile, lines.ToArray());
        }
    }

    /// <summary>Adds libraries to the Arduino project (with correct include statements) and removes the includes of removed libraries.</summary>
    /// <param name="libraries">List of Arduino libraries to add.</param>
    /// <param name="removedLibraryFolders">Source folders of the removed libraries (may be <c>null</c>).</param>
    public void UpdateSketchIncludes(IEnumerable<ArduinoCodeModel.BasicKnownLibrary> libraries, IEnumerable<string> removedLibraryFolders)
    {
        _ = project.x;
        // The sketch lines for the current configuration's target are an ObservableCollection that
        // is edited in place.
        mq configuration = project.m3(project.u1);
        var targetId = configuration.j();
        ObservableCollection<string> sketchLines = project.e2.t_2(targetId);
        // The tokenizer state is passed by ref from line to line, so constructs spanning several
        // lines carry over into the next line's tokens.
        xe1 tokenizer = new xe1("", true);
        xe1.i state = xe1.i.m;

        int removedCount = 0;
        bool foundOtherCode = false;
        int lastIncludeIndex = -1;

        for (int i = 0; i < sketchLines.Count; i++)
        {
            string line = sketchLines[i];
            xe1.d[] tokens = tokenizer.l(line, ref state, true);
            if (tokens != null && tokens.Length != 0)
            {
                // A first token of kind xe1.i.b is read as a directive. Its text is stripped of
                // leading '#', spaces and tabs, so "# include" becomes "include".
                if (tokens[0].a == xe1.i.b)
                {
                    string directive = tokens[0].ger(line)?.TrimStart(new char[]
                    {
                        '#',
                        ' ',
                        '\t'
                    });
                    if (directive == "include")
                    {
                        // The following xe1.i.e tokens are joined and trimmed of spaces, tabs,
                        // angle brackets and quotes; for example, "#include <Servo.h>" yields
                        // "Servo.h".
                        var includeTokens = tokens.Skip(1).TakeWhile(t => t.a == xe1.i.e).Select(t => t.ger(line)).ToArray();
                        string includedFile = string.Join("", includeTokens).Trim(new char[]
                        {
                            ' ',
                            '\t',
                            '<',
                            '>',
                            '"'
                        });
                        bool isRemoved = false;
                        // An include is dropped if that header exists in any removed library
                        // folder. Exceptions from building or testing the path are swallowed, so
                        // that folder simply does not match.
                        foreach (string path in removedLibraryFolders.EnsureNotNull<string>())
                        {
                            try
                            {
                                if (File.Exists(Path.Combine(path, includedFile)))
                                {
                                    isRemoved = true;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                        if (isRemoved)
                        {
                            // i is stepped back so the line that slides into this slot is not
                            // skipped.
                            sketchLines.RemoveAt(i--);
                            removedCount++;
                        }
                        // Only includes seen before the first code line move the insertion point;
                        // includes that appear after code are still removed but do not affect
                        // placement.
                        if (!foundOtherCode)
                        {
                            // lastIncludeIndex is a post-removal position: i has already been
                            // stepped back for a removed line, so it is used as it stands.
                            lastIncludeIndex = i;
                        }
                    }
                }
                else if (tokens[0].a != xe1.i.l)
                {
                    // A first token of kind xe1.i.l does not count as code; any other
                    // non-directive first token ends the include block.
                    foundOtherCode = true;
                }
            }
        }

        int insertPosition = Math.Max(0, lastIncludeIndex + 1);

        foreach (ArduinoCodeModel.BasicKnownLibrary basicKnownLibrary in libraries.EnsureNotNull<ArduinoCodeModel.BasicKnownLibrary>())
        {
            string[] libraryFiles = null;
            try
            {
                var propertiesFile = Path.Combine(basicKnownLibrary.Folder, "library.properties");
                if (File.Exists(propertiesFile))
                {
                    foreach (string propertyLine in File.ReadAllLines(propertiesFile))
                    {
                        KeyValuePair<string, string> property = bz2.b(propertyLine, '=', null, null);
                        // The key is trimmed and lowercased before comparison, and a later
                        // "includes" line overrides an earlier one. For example,
                        // "includes=Servo.h, Wire.h" gives ["Servo.h", "Wire.h"]. Any exception
                        // while reading leaves libraryFiles as it was at that point.
                        if (property.Key?.Trim()?.ToLower() == "includes")
                        {
                            libraryFiles = property.Value.Split(new char[] { ',' }).Select(s => s.Trim()).ToArray();
                        }
                    }
                }
            }
            catch
            {
            }
            if (libraryFiles == null)
            {
                // The fallback lists only .h files directly in SrcFolder, since no subdirectories
                // are searched.
                string[] directoryFiles = Directory.GetFiles(basicKnownLibrary.SrcFolder, "*.h");
                var strings = directoryFiles.Select(Path.GetFileName);
                libraryFiles = strings.ToArray();
            }
            foreach (string headerName in libraryFiles)
            {
                // insertPosition advances after each insert, so headers keep their listed order
                // and each library's block follows the previous one.
                sketchLines.Insert(insertPosition++, "#include <" + headerName + ">");
            }
        }
        // project.e2.l1_2 receives a predicate that compares each entry's t1.e with the target
        // id's e, ignoring case.
        project.e2.l1_2(new Func<q62, bool>(a => a.t1.e?.ToLower() == targetId.e.ToLower()));
    }

    protected override g14 GetProjectProperties(nm1<s43> items, SourcePath file, out rp properties)
    {
        // The base helper is given the "ARDUINO" and "GCC" keys and the Arduino project.prop rule
        // file.
        return base.b<s43, rp>(items, file, new string[]
        {
            "ARDUINO",
            "GCC"
        }, "Rules\\PropertyEngine\\Arduino\\project.prop", out properties);
    }

    protected override mg1 CreateVariableSource(nm1<s43> items, SourcePath file)
    {
        // The shared sketchResolver and pathCollector instances are reused on every call.
        return base.n<rb, rb.d>(items, file, this.sketchResolver, this.pathCollector);
    }
}
