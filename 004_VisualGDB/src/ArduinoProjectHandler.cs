/*
 * Lets the IDE edit Arduino projects and Arduino libraries, keeping the project settings, the
 * files on disk and the main sketch in step. Adding, renaming and deleting files goes through the
 * overrides, which branch on whether the owning target is a sketch or a library. The dialog
 * commands either change boards and solution platforms, or create and edit libraries. After a
 * library change, AddLibraryIncludes rewrites the #include block of the main sketch. Resolve and
 * CreateSession connect the property engine to the Arduino rule file and to the two rule fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Dravidor;
using VisualGDB;
using MeldeTia;
using ZalmeZa;
using MeldeTia.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using System.Windows.Forms;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDBExtensibility;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Backend.AdvancedProjectHelpers;

internal class ArduinoProjectHandler : ComponentModelBase
{
	/// <summary>
	/// The project that every operation reads and edits, and whose settings are saved after sketch
	/// file changes.
	/// </summary>
	readonly ArduinoProject Project;

	/// <summary>
	/// The statement rules of the sketch's property rules (arduino_cflags, arduino_ldflags).
	/// </summary>
	readonly ArduinoFlagsProvider RuleContext = new ArduinoFlagsProvider();

	/// <summary>
	/// The statements that those rules read and edit: the project's Arduino build settings.
	/// </summary>
	readonly ArduinoRules.Source RuleSource;

	public ArduinoProjectHandler(ArduinoProject project)
		: base(project)
	{
		Project = project;
		RuleSource = new ArduinoRules.Source(project);
	}

	/// <summary>
	/// Compares the extension in lower case, so "Main.CPP" counts as a source file. Headers and
	/// .ino files do not count.
	/// </summary>
	private static bool IsSourceFile(string fileName)
	{
		string extension = Path.GetExtension(fileName).ToLower();
		return extension == ".c" || extension == ".cxx" || extension == ".cpp";
	}

	/// <summary>
	/// Sketch files (.ino, .c, .cxx, .cpp) must sit directly in ProjectLocation, and any others are
	/// collected as rejected. Other sketch files are recorded once in OtherFiles. Library files
	/// from outside the library's SourceFolder are copied into it. The accepted files are then
	/// added to the model and the sources are reloaded.
	/// </summary>
	public override void AddSourceFolders(BuildTarget2 target, ComponentEntry[] files, ChangeBatch context, VirtualSourceFolder virtualFolder, SourceAdditionOptions flags = SourceAdditionOptions.None)
	{
		List<string> rejectedFiles = new List<string>();
		List<ComponentEntry> addedFiles = new List<ComponentEntry>();

		if (target is SketchTarget)
		{
			Project.SaveSettings();
			FolderInfo projectDirectory = new FolderInfo(Path.GetDirectoryName(Project.MainSketchFilePath), PathKind.Absolute);
			FolderInfo sketchDirectory = new FolderInfo(Project.ProjectLocation.Path, PathKind.Absolute);

			foreach (ComponentEntry file in files)
			{
				if (file.HasExtension(".ino", false) || IsSourceFile(file.FileName))
				{
					ComponentEntry relativeToSketch = file.MakeRelativeTo(sketchDirectory);
					// Any separator in the path relative to the sketch directory means a subfolder
					// or an outside location. For example, "sub/a.cpp" and "..\b.c" are rejected,
					// while "a.cpp" is accepted.
					if (relativeToSketch.RelativePath.IndexOfAny(new char[] { '\\', '/' }) != -1)
					{
						rejectedFiles.Add(relativeToSketch.RelativePath);
					}
					else if (file.HasExtension(".ino", false))
					{
						addedFiles.Add(relativeToSketch);
						// Without a given virtual folder, the .ino file goes to the root sketch
						// folder, and it is added only if PathComparer finds no equal entry there.
						VirtualSourceFolder folder = virtualFolder ?? Project.ProjectModeSettings.RootSketchFolder;
						if (!folder.Files.Contains(relativeToSketch.RelativePath, VirtualSourceFolder.PathComparer.Instance))
							folder.Files.Add(relativeToSketch.RelativePath);
					}
					else
					{
						addedFiles.Add(relativeToSketch.MakeRelativeTo(projectDirectory));
					}
				}
				else
				{
					// Headers and all other files land here, because IsSourceFile excludes them. A
					// path that is already in OtherFiles is neither added again nor passed to the
					// model.
					string relativePath = projectDirectory.GetRelativePath(file.FullPath);
					if (!Project.ProjectModeSettings.OtherFiles.Contains(relativePath))
					{
						addedFiles.Add(file.MakeRelativeTo(projectDirectory));
						Project.ProjectModeSettings.OtherFiles.Add(relativePath);
					}
				}
			}
		}
		else
		{
			LibraryNode library = target as LibraryNode;
			if (library == null)
				throw new Exception("Invalid target type " + target?.GetType());

			// Stays null until the first external file, so the user is asked once and the answer
			// applies to all remaining files. On "no", external files are skipped entirely.
			bool? copyExternalSources = null;
			for (int i = 0; i < files.Length; i++)
			{
				ComponentEntry relativeFile = files[i].MakeRelativeTo(library.SourceFolder);
				if (relativeFile.RelativePath.StartsWith(".."))
				{
					if (!copyExternalSources.HasValue)
						copyExternalSources = Dialogs2.AskYesNo(string.Format("Arduino libraries cannot contain sources outside their source directory. Would you like to copy the external sources to {0}?", library.SourceFolder));

					if (!copyExternalSources.Value)
						continue;

					// Only the file name is kept, so the copy lands at the root of the source
					// folder. File.Copy without overwrite throws if a file with that name already
					// exists there.
					ComponentEntry copiedFile = library.SourceFolder.Combine(relativeFile.FileName);
					File.Copy(relativeFile.FullPath, copiedFile.FullPath);
					// Writes back into the caller's array, so afterwards it holds the copied
					// location instead of the original.
					files[i] = copiedFile;
				}
				addedFiles.Add(files[i]);
			}
		}

		string targetPath = GetProjectItemPath(target);
		AddSourcesToModel(targetPath, addedFiles);
		Project.ReloadSources();

		// Rejected files are never added. The flag only suppresses the warning that lists them.
		if (rejectedFiles.Count > 0 && (flags & SourceAdditionOptions.DoNotOutputConfirmation) == 0)
		{
			Dialogs2.ShowWarning("The following files could not be added to the project:\r\n\t" + string.Join("\r\n\t", rejectedFiles.ToArray()) + "\r\nThe Arduino build system requires all sketches and sources to be in the same directory (" + Project.ProjectLocation.Path + ").");
		}
	}

	/// <summary>
	/// A null newName means the folder is being deleted, so its contents are cleaned up through the
	/// package installer. Otherwise, the directory on disk is moved to the new name.
	/// </summary>
	protected override void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode group, string oldName, string newName, ComponentEntry[] files, bool recursive)
	{
		string folderPath = Project.GetBrowseSettings(group.FilePath).LocalPath;
		if (newName == null)
		{
			PackageInstaller.CleanupPackageFolder(folderPath);
			return;
		}

		Directory.Move(folderPath, PathUtil2.ReplaceFileName(folderPath, PathUtil2.ToFullPath(newName)));
	}

	/// <summary>
	/// Returns null for any target that is neither a sketch nor a library.
	/// </summary>
	protected override string GetProjectItemPath(BuildTarget2 target)
	{
		SketchTarget sketch = target as SketchTarget;
		if (sketch != null)
			return Path.GetFullPath(sketch.FullPath);

		LibraryNode library = target as LibraryNode;
		if (library != null)
			return library.FullPath;

		return null;
	}

	/// <summary>
	/// In a sketch, .c/.cxx/.cpp files can only be deleted from storage, while other files can also
	/// just be removed from the project. In a library, files can only be deleted from storage. Any
	/// other owner keeps the kind set by the base class.
	/// </summary>
	public override bool TryGetItemState(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node, out DeleteFlags kind)
	{
		if (!base.TryGetItemState(node, out kind))
			return false;

		if (node.Owner is SketchTarget)
			kind = IsSourceFile(node.DisplayName) ? DeleteFlags.DeleteFromStorage : (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
		else if (node.Owner is LibraryNode)
			kind = DeleteFlags.DeleteFromStorage;

		return true;
	}

	protected override void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node, string newName, bool force, out bool handled)
	{
		IItemOwner owner = node.Owner;
		if (owner is SketchTarget)
		{
			FolderInfo projectDirectory = new FolderInfo(Path.GetDirectoryName(Project.MainSketchFilePath), PathKind.Absolute);
			FolderInfo sketchDirectory = new FolderInfo(Project.ProjectLocation.Path, PathKind.Absolute);

			if (PathUtil2.GetFullPathOrNull(node.DisplayName).ToLower() == ".ino")
			{
				ComponentEntry sketchFile = sketchDirectory.Combine(node.DisplayName);
				Project.ProjectModeSettings.RootSketchFolder.RemoveOrRenameAllReferencesToFileRecursively(sketchFile.RelativePath, newName);
			}
			else
			{
				// Files that are not .ino are matched against OtherFiles with PathComparer. The
				// entry is renamed in place, or removed when newName is null, and nothing changes
				// if no entry matches.
				ComponentEntry file = projectDirectory.Combine(node.DisplayName);
				int? index = MeldeTia.Tools.DataExtensions.IndexOf<string>(Project.ProjectModeSettings.OtherFiles, p => VirtualSourceFolder.PathComparer.Instance.Equals(p, file.RelativePath));
				if (index.HasValue)
				{
					if (newName != null)
						Project.ProjectModeSettings.OtherFiles[index.Value] = file.WithFileName(newName).RelativePath;
					else
						Project.ProjectModeSettings.OtherFiles.RemoveAt(index.Value);
				}
			}

			handled = false;
			// Persists the edited ProjectModeSettings. The library branch changes no settings.
			Project.SaveSettings();
		}
		else if (owner is LibraryNode)
		{
			handled = false;
		}
		else
		{
			throw new Exception("Invalid target type " + owner?.GetType());
		}

		// On removal, newName is null and the node keeps its name.
		if (newName != null)
			node.ApplySegment(newName, false);
	}

	public void ManageLibraries()
	{
		// Cancelling the dialog changes nothing. On accept, added libraries get include lines, and
		// the include lines of removed libraries are matched against their SrcFolder.
		ArduinoLibrariesWindow window = new ArduinoLibrariesWindow(Project);
		if (AppHost.ShowDialog(window).GetValueOrDefault())
		{
			var changes = window.Controller.GetChanges();
			AddLibraryIncludes(changes.Where(c => c.Add).Select(c => c.Library.ToBasicLibrary()),
				changes.Where(c => !c.Add).Select(c => c.Library.SrcFolder));
		}
	}

	public void ManagePlatforms()
	{
		ArduinoPlatformsWindow window = new ArduinoPlatformsWindow(Project);
		if (AppHost.ShowDialog(window).GetValueOrDefault())
		{
			// Keyed by FQN ignoring case, so each board appears once in the loop below.
			Dictionary<string, ArduinoPlatformsWindow.ControllerImpl.BoardWrapper> changedBoards = MeldeTia.Tools.DataExtensions.ToOverridingDictionary<string, ArduinoPlatformsWindow.ControllerImpl.BoardWrapper>(window.Controller.GetChangedBoards(), b => b.FQN, StringComparer.InvariantCultureIgnoreCase);
			List<ConfigurationIdentifier> addedConfigurations = new List<ConfigurationIdentifier>();
			List<ConfigurationIdentifier> removedConfigurations = new List<ConfigurationIdentifier>();

			foreach (KeyValuePair<string, ArduinoPlatformsWindow.ControllerImpl.BoardWrapper> board in changedBoards)
			{
				// Checked boards are added with their default properties, and unchecked ones are
				// removed. Both calls record the affected configurations for the solution updates
				// that follow.
				if (board.Value.IsChecked)
					Project.Boards.AddBoard(board.Value.FQN, board.Value.Name, board.Value.GetDefaultProperties(), addedConfigurations);
				else
					Project.Boards.RemoveBoard(board.Value.FQN, removedConfigurations);
			}

			// A board's platform is added to the solution once, for both of its configurations.
			foreach (string name in addedConfigurations.Select(c => c.Platform).Distinct())
				AppHost.ActionRunner.ActiveSession?.AddSolutionPlatform(name, null, false);

			HashSet<string> removedNames = MeldeTia.Tools.DataExtensions.ToHashSet<string>(removedConfigurations.Select(c => c.Platform), StringComparer.InvariantCultureIgnoreCase);
			// The removed boards' platforms are removed from the solution, ignoring case. Without
			// an IDE session nothing is added or removed.
			AppHost.ActionRunner.ActiveSession?.PurgeConfigurations(new Predicate<string>(removedNames.Contains));
		}
	}

	public void CreateLibrary()
	{
		string[] libraryDirectories = Project.GetLibraryDirectories();
		// The first library directory is the default location. The set of all library directories
		// is also passed to the controller.
		ArduinoLibraryPropertiesWindow.ControllerImpl controller = new ArduinoLibraryPropertiesWindow.ControllerImpl(libraryDirectories.FirstOrDefault(), true, null, MeldeTia.Tools.DataExtensions.ToHashSet<string>(libraryDirectories, StringComparer.InvariantCultureIgnoreCase))
		{
			LibraryName = "NewLibrary",
			Author = Environment.UserName,
			Version = "0.0.1",
			Maintainer = Environment.UserName,
			Sentence = "A basic library created with VisualGDB",
			Category = "Other"
		};

		ArduinoLibraryPropertiesWindow window = new ArduinoLibraryPropertiesWindow(controller);
		// Throwing from the ValidateSettings handler is how an existing target directory or an
		// empty header name is reported.
		window.ValidateSettings += (sender, e) =>
		{
			if (Directory.Exists(controller.FinalDirectory))
				throw new Exception(controller.FinalDirectory + " already exists");
			if (string.IsNullOrEmpty(controller.MainHeaderFile))
				throw new Exception("Please specify the header file name");
		};

		if (AppHost.ShowDialog(window).GetValueOrDefault())
		{
			string srcFolder = Path.Combine(controller.FinalDirectory, "src");
			Directory.CreateDirectory(srcFolder);
			// Writes each dialog property as a "key=value" line.
			File.WriteAllLines(Path.Combine(controller.FinalDirectory, "library.properties"), controller.BuildFinalDictionary().Select(kv => kv.Key + "=" + kv.Value).ToArray());

			string headerFile = Path.Combine(srcFolder, controller.MainHeaderFile);
			File.WriteAllText(headerFile, "#pragma once\r\n\r\n//TODO: add your function declarations here\r\n");
			if (controller.HasMainSourceFile)
				File.WriteAllText(Path.Combine(srcFolder, controller.MainSourceFile), "#include \"" + controller.MainHeaderFile + "\"\r\n\r\n//TODO: add your code here\r\n");

			// A library created outside the standard library paths is registered with the project
			// so that its directory is searched.
			if (controller.IsOutsideStandardLibraryPath)
				Project.AddLibraryDirectory(controller.ParentDirectory);

			AddLibraryIncludes(new ArduinoCodeModel.BasicKnownLibrary[] { new ArduinoCodeModel.BasicKnownLibrary { Folder = controller.FinalDirectory, SrcFolder = srcFolder } }, null);
			Project.QueryBuilder.Append(new FileLocation(headerFile), true);
		}
	}

	/// <summary>
	/// Updates library.properties in place. A line whose key has a new value is rewritten where it
	/// stands. Comments and keys the dialog does not return are left untouched. Keys that are not
	/// yet in the file are inserted before the trailing blank lines.
	/// </summary>
	public void EditLibraryProperties(ArduinoCodeModel.Library library)
	{
		string propertiesFile = library.ExpectedPropertiesFile;
		if (!File.Exists(propertiesFile))
			throw new Exception(propertiesFile + " does not exist!");

		Dictionary<string, string> properties = PropertiesFileParser.Parse(propertiesFile);
		ArduinoLibraryPropertiesWindow.ControllerImpl controller = new ArduinoLibraryPropertiesWindow.ControllerImpl(null, false, properties, null);
		if (AppHost.ShowDialog(new ArduinoLibraryPropertiesWindow(controller)).GetValueOrDefault())
		{
			Dictionary<string, string> newProperties = controller.BuildFinalDictionary();
			List<string> lines = File.ReadAllLines(propertiesFile).ToList();

			for (int i = 0; i < lines.Count; i++)
			{
				KeyValuePair<string, string> property = KeyValueSplitter.SplitAtNearestSeparator(lines[i], '=', null, null);
				string value;
				if (property.Key != null && property.Value != null && newProperties.TryGetValue(property.Key, out value))
				{
					lines[i] = property.Key + "=" + value;
					// Removing the key means only the first line with a given key is updated, and
					// that key is not appended again below.
					newProperties.Remove(property.Key);
				}
			}

			int insertPosition = lines.Count;
			// Walks back over trailing empty lines. For example, with ["name=A", "", ""],
			// insertPosition ends at 1.
			while (insertPosition > 0 && lines[insertPosition - 1] == "")
				insertPosition--;

			// Each insert at the same position pushes the previous one down, so new keys end up in
			// reverse enumeration order.
			foreach (KeyValuePair<string, string> property in newProperties)
				lines.Insert(insertPosition, property.Key + "=" + property.Value);

			File.WriteAllLines(propertiesFile, lines.ToArray());
		}
	}

	/// <summary>
	/// Opens the main sketch in an editor and scans it line by line. Lexer state carries over
	/// between lines, so multi-line comments are handled. Includes whose header exists in a removed
	/// library directory are deleted. Each new library's headers are then inserted after the last
	/// include that appears before the first code line.
	/// </summary>
	public void AddLibraryIncludes(IEnumerable<ArduinoCodeModel.BasicKnownLibrary> librariesToAdd, IEnumerable<string> removedLibraryDirectories)
	{
		FileLocation mainSketch = Project.GetBrowseSettings(Project.MainSketchFilePath).GetLocation();
		IEditorState editor = Project.QueryBuilder.Compile(mainSketch);
		Lexer lexer = new Lexer(null, true);
		Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
		int removedLines = 0;
		bool foundCode = false;
		int lastIncludeLine = -1;

		for (int lineCount = editor.Count, line = 0; line < lineCount; line++)
		{
			int docLine = line - removedLines;
			int lineLength = editor.Offset(docLine);
			string lineText = editor.Describe(SourceRange.MakeSingleLine(docLine, 0, lineLength));
			Lexer2.Token[] tokens = lexer.Tokenize(lineText, ref state, true);
			if (tokens == null || tokens.Length == 0)
				continue;

			if (tokens[0].Type == Lexer2.TokenType.PreprocessorDirective)
			{
				// Trimming '#', spaces and tabs makes "# include" match as well as "#include".
				if (tokens[0].GetText(lineText)?.TrimStart('#', ' ', '\t') == "include")
				{
					// Joins the argument tokens and strips brackets and quotes, so "<Servo.h>"
					// becomes "Servo.h".
					string includedFile = string.Join("", tokens.Skip(1)
						.TakeWhile(t => t.Type == Lexer2.TokenType.IncludeDirectiveArgument)
						.Select(t => t.GetText(lineText))
						.ToArray()).Trim(' ', '\t', '<', '>', '"');

					bool isRemoved = false;
					foreach (string directory in MeldeTia.Tools.DataExtensions.EnsureNotNull<string>(removedLibraryDirectories))
					{
						// An exception while checking a directory is ignored, and that directory
						// then counts as no match.
						try
						{
							if (File.Exists(Path.Combine(directory, includedFile)))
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
						editor.Submit(new DocumentRun(SourceRange.Make(docLine, 0, docLine + 1, 0), "", ContentFormat.DefaultEditFlags));
						removedLines++;
					}

					if (!foundCode)
						lastIncludeLine = line - removedLines;
				}
			}
			else if (tokens[0].Type != Lexer2.TokenType.Comment)
			{
				foundCode = true;
			}
		}

		// With no include before the code, lastIncludeLine is still -1, so insertion starts at the
		// top of the file.
		int insertLine = Math.Max(0, lastIncludeLine + 1);
		// Every library is inserted at the same line, so a later library's includes appear above
		// those of an earlier one.
		foreach (ArduinoCodeModel.BasicKnownLibrary library in MeldeTia.Tools.DataExtensions.EnsureNotNull<ArduinoCodeModel.BasicKnownLibrary>(librariesToAdd))
		{
			string[] headers = null;
			try
			{
				string propertiesFile = Path.Combine(library.Folder, "library.properties");
				if (File.Exists(propertiesFile))
				{
					foreach (string propertyLine in File.ReadAllLines(propertiesFile))
					{
						KeyValuePair<string, string> property = KeyValueSplitter.SplitAtNearestSeparator(propertyLine, '=', null, null);
						// The "includes" key is matched trimmed and case-insensitively, and a
						// later matching line overrides an earlier one. Read errors are swallowed,
						// which leads to the fallback below.
						if (property.Key?.Trim()?.ToLower() == "includes")
							headers = property.Value.Split(',').Select(h => h.Trim()).ToArray();
					}
				}
			}
			catch
			{
			}

			if (headers == null)
				headers = Directory.GetFiles(library.SrcFolder, "*.h").Select(Path.GetFileName).ToArray();

			// For example, headers ["A.h", "B.h"] give "#include <A.h>\n#include <B.h>\n".
			string includeText = string.Join("\n", MeldeTia.Tools.DataExtensions.ArraySelect<string, string>(headers, h => "#include <" + h + ">")) + "\n";
			editor.Submit(new DocumentRun(SourceRange.MakeEmpty(new SourceCoordinates(insertLine, 0)), includeText, ContentFormat.DefaultEditFlags));
		}

		Project.QueryBuilder.Filter(r => r.GetCanonicalName().Path?.ToLower() == mainSketch.Path.ToLower());
	}

	/// <summary>
	/// Builds the property descriptors from the Arduino project.prop rule file under the ARDUINO
	/// and GCC names.
	/// </summary>
	protected override PropertyDescriptorSet Resolve(ITargetHolder<BuildTarget2> holder, ComponentEntry entry, out NodeHelper helper)
	{
		return GetOrBuildResult<BuildTarget2, NodeHelper>(holder, entry, new string[] { "ARDUINO", "GCC" }, "Rules\\PropertyEngine\\Arduino\\project.prop", out helper);
	}

	/// <summary>
	/// Evaluates property sets against the project's Arduino build settings (RuleSource) using the
	/// flag rules in RuleContext.
	/// </summary>
	protected override PropertySet CreateSession(ITargetHolder<BuildTarget2> holder, ComponentEntry entry)
	{
		return CreatePropertySet<ArduinoRules, ArduinoRules.Entry>(holder, entry, RuleSource, RuleContext);
	}
}
