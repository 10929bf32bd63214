/// <summary>
/// This holds every context and toolbar menu as a static MenuItem tree. Each MenuItem carries a
/// Text caption, an optional IconPath and a Command. The Command may come from CommandId,
/// KernelCommand, ProjectTreeCommand, ContextKind or ContextCommandId.
/// </summary>
internal static partial class MenuCatalog
{
	/// <summary>
	/// Each field is assigned once by the static constructor below. The runtime runs that
	/// constructor before the first read of any of these fields or the first call to GetMenuFor, so
	/// callers never see them unset. The fields stay writable. Assigning a new MenuItem to one
	/// later changes what the field and GetMenuFor return. Any Children array that already embedded
	/// the old object keeps pointing to it, because the array stored the reference it had when it
	/// was built.
	/// </summary>
	public static MenuItem ProjectMenu;
	public static MenuItem FileContextMenu;
	public static MenuItem FileTerminalMenu;
	/// <summary>
	/// AddMenu is one shared object placed inside ten other lists: ComponentMenu, ApplicationMenu,
	/// FlashMenu, TerminalMenu, ModuleMenu, LibraryMenu, TestRunMenu, FolderMenu, PlatformMenu and
	/// SystemProjectMenu. Changing its Children or Text therefore changes every one of them at
	/// once.
	/// </summary>
	public static MenuItem AddMenu;
	/// <summary>
	/// DebugMenu is likewise one object shared by ComponentMenu and BuildMenu, so an item added to
	/// it shows up in both lists.
	/// </summary>
	public static MenuItem DebugMenu;
	/// <summary>
	/// CMakeConfigMenu through FlashMenu are the submenus GetMenuFor returns for CommandId values.
	/// KernelMenu and ExplorerMenu answer KernelCommand, and ProjectActionMenu through BspMenu
	/// answer ProjectTreeCommand. Unlike AddMenu and DebugMenu, none of them sets Text, so each is
	/// a caption-less list of children.
	/// </summary>
	public static MenuItem CMakeConfigMenu;
	public static MenuItem TargetMenu;
	public static MenuItem ResourceMenu;
	public static MenuItem EmbeddedResourceMenu;
	public static MenuItem LinkerMenu;
	public static MenuItem CopyMenu;
	public static MenuItem ComponentMenu;
	public static MenuItem ApplicationMenu;
	public static MenuItem TestSetupMenu;
	public static MenuItem PartitionMenu;
	public static MenuItem FlashMenu;
	public static MenuItem KernelMenu;
	public static MenuItem ExplorerMenu;
	public static MenuItem ProjectActionMenu;
	public static MenuItem TerminalMenu;
	public static MenuItem ModuleMenu;
	public static MenuItem LibraryMenu;
	public static MenuItem UnitTestMenu;
	public static MenuItem TestRunMenu;
	public static MenuItem TestEnableMenu;
	public static MenuItem FolderMenu;
	public static MenuItem PlatformMenu;
	public static MenuItem BuildMenu;
	public static MenuItem SystemProjectMenu;
	public static MenuItem BspMenu;

	/// <summary>
	/// The argument is typed as object because menu items carry commands from several enum types. A
	/// boxed value matches only its own enum type, so equal numbers in CommandId, KernelCommand and
	/// ProjectTreeCommand do not collide. The method returns null for a null argument, for any other type
	/// (including ContextKind, ContextCommandId or a plain int), and for enum members without a case.
	/// It never returns ProjectMenu, FileContextMenu, FileTerminalMenu, AddMenu or DebugMenu, since
	/// no command maps to them. A new submenu field is reachable here only once a matching case is
	/// added.
	/// </summary>
	public static MenuItem GetMenuFor(object command)
	{
		// A null argument fails this test and the two below, so it reaches the final return null.
		// When a CommandId matches none of the cases, the switch exits without returning. Control
		// then moves to the KernelCommand test, which fails because a boxed value has a single
		// runtime type, so the result is again null. CommandId.PreprocessFile, for example, ends
		// that way.
		if (command is CommandId)
		{
			// The unboxing cast cannot throw, because the is test above has already confirmed the
			// runtime type. Each of the eleven cases returns the field whose name matches the enum
			// member. Adding a CommandId submenu therefore means adding both a field and a case of
			// the same name.
			switch ((CommandId)command)
			{
				case CommandId.CMakeConfigMenu:
					return CMakeConfigMenu;
				case CommandId.TargetMenu:
					return TargetMenu;
				case CommandId.ResourceMenu:
					return ResourceMenu;
				case CommandId.EmbeddedResourceMenu:
					return EmbeddedResourceMenu;
				case CommandId.LinkerMenu:
					return LinkerMenu;
				case CommandId.CopyMenu:
					return CopyMenu;
				case CommandId.ComponentMenu:
					return ComponentMenu;
				case CommandId.ApplicationMenu:
					return ApplicationMenu;
				case CommandId.TestSetupMenu:
					return TestSetupMenu;
				case CommandId.PartitionMenu:
					return PartitionMenu;
				case CommandId.FlashMenu:
					return FlashMenu;
			}
		}

		// Trace: a boxed KernelCommand.KernelMenu fails the CommandId test, passes this one and
		// returns KernelMenu. KernelCommand.ReloadProject also passes this test but has no case,
		// so it falls through to the ProjectTreeCommand test and then to null.
		if (command is KernelCommand)
		{
			switch ((KernelCommand)command)
			{
				case KernelCommand.KernelMenu:
					return KernelMenu;
				case KernelCommand.ExplorerMenu:
					return ExplorerMenu;
			}
		}

		// This enum is checked last, and twelve of its members map to submenus, the largest of the
		// three groups. ProjectTreeCommand.OpenSmartTerminal appears as an item in several lists
		// but has no case, so it gets null.
		if (command is ProjectTreeCommand)
		{
			switch ((ProjectTreeCommand)command)
			{
				case ProjectTreeCommand.ProjectActionMenu:
					return ProjectActionMenu;
				case ProjectTreeCommand.TerminalMenu:
					return TerminalMenu;
				case ProjectTreeCommand.ModuleMenu:
					return ModuleMenu;
				case ProjectTreeCommand.LibraryMenu:
					return LibraryMenu;
				case ProjectTreeCommand.UnitTestMenu:
					return UnitTestMenu;
				case ProjectTreeCommand.TestRunMenu:
					return TestRunMenu;
				case ProjectTreeCommand.TestEnableMenu:
					return TestEnableMenu;
				case ProjectTreeCommand.FolderMenu:
					return FolderMenu;
				case ProjectTreeCommand.PlatformMenu:
					return PlatformMenu;
				case ProjectTreeCommand.BuildMenu:
					return BuildMenu;
				case ProjectTreeCommand.SystemProjectMenu:
					return SystemProjectMenu;
				case ProjectTreeCommand.BspMenu:
					return BspMenu;
			}
		}

		// This is the single exit for every non-match, so a null result does not show whether the
		// argument was null, of another type, or an enum member without a case.
		return null;
	}

	/// <summary>
	/// The runtime runs this constructor once, before the class is first used. Order matters here.
	/// AddMenu and DebugMenu must be assigned before ComponentMenu and the other lists that embed
	/// them, because each Children array reads the field's current value when it is built. Moving
	/// those two assignments lower would leave null entries in those arrays. The three top-level
	/// lists come first and depend on no other field.
	/// </summary>
	static MenuCatalog()
	{
		// This is a top-level list, so it has no Text of its own. It mixes items from five command
		// types. Captions repeat across types, for example "C_ancel Project Initialization" for
		// both KernelCommand and ProjectTreeCommand, and "_Open Serial Terminal" for ContextCommandId and
		// ProjectTreeCommand. These are distinct commands, told apart only by the enum type of Command.
		// Items with no IconPath appear without an icon.
		ProjectMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "C_ancel CMake Initialization", IconPath = "Icons/CMake/cancel.png", Command = CommandId.CancelCMakeInitialization },
				new MenuItem { Text = "_Reload CMake Project", IconPath = "Icons/CMake/refresh16.png", Command = CommandId.ReloadCMakeProject },
				new MenuItem { Text = "_Install All Targets", IconPath = "Icons/CMake/FileUpload_6026.png", Command = CommandId.InstallAllTargets },
				new MenuItem { Text = "Switch to Dravidor _Embedded Framework", IconPath = "Icons/wizard.png", Command = CommandId.SwitchToEmbeddedFramework },
				new MenuItem { Text = "_Clean and Reconfigure CMake Project", IconPath = "Icons/CMake/refresh16red.png", Command = CommandId.CleanAndReconfigureCMake },
				new MenuItem { Text = "Launch CMake _Debugger", IconPath = "Icons/CMake/PlayHS.png", Command = CommandId.LaunchCMakeDebugger },
				new MenuItem { Text = "Clean and Launch CMake _Debugger", IconPath = "Icons/CMake/PlayHSRed.png", Command = CommandId.CleanAndLaunchCMakeDebugger },
				new MenuItem { Text = "Add a _Simulation Platform", IconPath = "Icons/new/win16.png", Command = CommandId.AddSimulationPlatform },
				new MenuItem { Text = "_Add VisualGDB Custom Shortcuts", Command = ContextKind.AddCustomShortcuts },
				new MenuItem { Text = "_VisualGDB Project Properties", IconPath = "Icons/CMake/properties.png", Command = ContextCommandId.ProjectProperties },
				new MenuItem { Text = "Open SSH Console for Build Machine", IconPath = "Icons/TOOLWND/09_console.png", Command = ContextCommandId.OpenBuildMachineConsole },
				new MenuItem { Text = "Open SSH Console for Deployment Machine", IconPath = "Icons/TOOLWND/09_console.png", Command = ContextCommandId.OpenDeploymentMachineConsole },
				new MenuItem { Text = "View GDB Log from Last Session", IconPath = "Icons/Android/06_log.png", Command = ContextCommandId.ViewGdbLog },
				new MenuItem { Text = "_Program and Start Without Debugging", IconPath = "Icons/14_chip_launch.png", Command = ContextCommandId.ProgramWithoutDebugging },
				new MenuItem { Text = "_Convert Project to MSBuild", Command = ContextCommandId.ConvertToMSBuild },
				new MenuItem { Text = "_Open Serial Terminal", IconPath = "Icons/16_comport.png", Command = ContextCommandId.OpenSerialTerminal },
				new MenuItem { Text = "C_ancel Project Initialization", IconPath = "Icons/CMake/cancel.png", Command = KernelCommand.CancelInitialization },
				new MenuItem { Text = "_Reload Kernel Project", IconPath = "Icons/CMake/refresh16.png", Command = KernelCommand.ReloadProject },
				new MenuItem { Text = "_Rescan Kernel Release", IconPath = "Icons/cmake/refresh16.png", Command = KernelCommand.RescanKernelRelease },
				new MenuItem { Text = "_Configure Kernel Project", IconPath = "Icons/kernel/props.png", Command = KernelCommand.ConfigureProject },
				new MenuItem { Text = "Open a new _SSH Window", IconPath = "Icons/CMake/terminal16.png", Command = KernelCommand.OpenSshWindow },
				new MenuItem { Text = "_Advanced Kernel Project", Command = KernelCommand.AdvancedSettings },
				new MenuItem { Text = "_Virtual Machine", Command = KernelCommand.VirtualMachine },
				new MenuItem { Text = "C_ancel Project Initialization", IconPath = "Icons/CMake/cancel.png", Command = ProjectTreeCommand.CancelInitialization },
				new MenuItem { Text = "_Reload Project", IconPath = "Icons/CMake/refresh16.png", Command = ProjectTreeCommand.ReloadProject },
				new MenuItem { Text = "Configure Vitis BSP(s)", IconPath = "Icons/new/configure.png", Command = ProjectTreeCommand.ConfigureVitisBsps },
				new MenuItem { Text = "Target a Custom Board", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.TargetCustomBoard },
				new MenuItem { Text = "Open Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.OpenSmartTerminal },
				new MenuItem { Text = "_Program FLASH Memory", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.ProgramFlash },
				new MenuItem { Text = "_Erase FLASH Memory", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.EraseFlash },
				new MenuItem { Text = "Launch ESP-IDF Menuconfig", IconPath = "Icons/new/configure.png", Command = ProjectTreeCommand.LaunchMenuconfig },
				new MenuItem { Text = "Launch ESP-IDF Monitor", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.LaunchMonitor },
				new MenuItem { Text = "_Open Serial Terminal", IconPath = "Icons/16_comport.png", Command = ProjectTreeCommand.OpenSerialTerminal },
				new MenuItem { Text = "Open Map File", IconPath = "Icons/new/file16.png", Command = ProjectTreeCommand.OpenMapFile },
				new MenuItem { Text = "Open _Raw Terminal", IconPath = "Icons/16_comport.png", Command = ProjectTreeCommand.OpenRawTerminal }
			}
		};

		// This per-file context list mixes CommandId, KernelCommand and ProjectTreeCommand items.
		// Opposite commands are both present: Exclude From Build with Include In Build, and
		// Disable with Enable Code Coverage. Nothing in the list itself picks one over the other.
		// Its Copy To Project Directory item is a separate instance from the one in CopyMenu,
		// though both use CommandId.CopyToProjectDirectory.
		FileContextMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Preprocess File", IconPath = "Icons/TOOLWND/10_lens.png", Command = CommandId.PreprocessFile },
				new MenuItem { Text = "Assemble File", IconPath = "Icons/CMake/build16red.png", Command = CommandId.AssembleFile },
				new MenuItem { Text = "Exclude From Build", IconPath = "Icons/CMake/ban16.png", Command = CommandId.ExcludeFromBuild },
				new MenuItem { Text = "Include In Build", IconPath = "Icons/CMake/include16.png", Command = CommandId.IncludeInBuild },
				new MenuItem { Text = "Locate in Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = CommandId.LocateInSmartTerminal },
				new MenuItem { Text = "Disable Code Coverage", IconPath = "Icons/new/nocoverage16.png", Command = CommandId.DisableCodeCoverage },
				new MenuItem { Text = "Enable Code Coverage", IconPath = "Icons/new/coverage16.png", Command = CommandId.EnableCodeCoverage },
				new MenuItem { Text = "Copy To Project Directory", IconPath = "Icons/new/CopyItem_16x.png", Command = CommandId.CopyToProjectDirectory },
				new MenuItem { Text = "_Open Related Makefile", IconPath = "Icons/kernel/document_16xLG.png", Command = KernelCommand.OpenRelatedMakefile },
				new MenuItem { Text = "Open Terminal Here", IconPath = "Icons/CMake/terminal16.png", Command = KernelCommand.OpenTerminalHere },
				new MenuItem { Text = "Open Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.OpenSmartTerminal },
				new MenuItem { Text = "Change Library Version", Command = ProjectTreeCommand.ChangeLibraryVersion },
				new MenuItem { Text = "Set as Main Sketch File", IconPath = "Icons/new/current_pc.png", Command = ProjectTreeCommand.SetAsMainSketch }
			}
		};

		// Its three items match the ninth to eleventh items of FileContextMenu in caption, icon
		// and command. They are new instances, so an edit to one list does not carry over to the
		// other.
		FileTerminalMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "_Open Related Makefile", IconPath = "Icons/kernel/document_16xLG.png", Command = KernelCommand.OpenRelatedMakefile },
				new MenuItem { Text = "Open Terminal Here", IconPath = "Icons/CMake/terminal16.png", Command = KernelCommand.OpenTerminalHere },
				new MenuItem { Text = "Open Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.OpenSmartTerminal }
			}
		};

		// Apart from DebugMenu, this is the only list here with a Text caption, so it shows as a
		// named "Add" entry inside the lists that embed it. It holds eighteen items: eight
		// CommandId, three ContextCommandId and seven ProjectTreeCommand. Its "Pin a resource
		// folder in Solution Explorer" item uses CommandId.PinResourceFolder. BuildMenu's "Pin a
		// resource folder" item uses the ProjectTreeCommand member of that name instead.
		AddMenu = new MenuItem
		{
			Text = "Add",
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Add Virtual Target Folder", IconPath = "Icons/CMake/NewVirtualFolder.png", Command = CommandId.AddVirtualTargetFolder },
				new MenuItem { Text = "Reference Another CMake Folder", IconPath = "Icons/CMake/ReferenceFolder.png", Command = CommandId.ReferenceCMakeFolder },
				new MenuItem { Text = "Pin a resource folder in Solution Explorer", IconPath = "Icons/CMake/ResourceFolderClosed.png", Command = CommandId.PinResourceFolder },
				new MenuItem { Text = "Add a Module Directory", IconPath = "Icons/CMake/AddFolder.png", Command = CommandId.AddModuleDirectory },
				new MenuItem { Text = "Add a Prefix Directory", IconPath = "Icons/CMake/AddFolder.png", Command = CommandId.AddPrefixDirectory },
				new MenuItem { Text = "Add a Debug-only Target", IconPath = "Icons/CMake/debugterm16.png", Command = CommandId.AddDebugOnlyTarget },
				new MenuItem { Text = "Add _Reference", IconPath = "Icons/CMake/reference.png", Command = CommandId.AddReference },
				new MenuItem { Text = "Manage _NRFConnect Boards", IconPath = "Icons/09_chip.png", Command = CommandId.ManageNrfConnectBoards },
				new MenuItem { Text = "Import folder recursively", IconPath = "Icons/18_import_folder.png", Command = ContextCommandId.ImportFolderRecursively },
				new MenuItem { Text = "Pin Folder for Dragging Files", IconPath = "Icons/CMake/AddFolder.png", Command = ContextCommandId.PinFolderForDragging },
				new MenuItem { Text = "Match Sources against Physical Files", IconPath = "Icons/CMake/sync.png", Command = ContextCommandId.MatchSources },
				new MenuItem { Text = "Add Virtual Source Folder", IconPath = "Icons/CMake/NewVirtualFolder.png", Command = ProjectTreeCommand.AddVirtualSourceFolder },
				new MenuItem { Text = "Create New Folder", IconPath = "Icons/CMake/NewVirtualFolder.png", Command = ProjectTreeCommand.CreateNewFolder },
				new MenuItem { Text = "Add CMake Source Group", IconPath = "Icons/CMake/NewCMakeVirtualFolder.png", Command = ProjectTreeCommand.AddCMakeSourceGroup },
				new MenuItem { Text = "Manage _Arduino Boards", IconPath = "Icons/new/arduino16.png", Command = ProjectTreeCommand.ManageArduinoBoards },
				new MenuItem { Text = "Manage _mbed Boards", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.ManageMbedBoards },
				new MenuItem { Text = "Reference Online _mbed Library", IconPath = "Icons/CMake/reference.png", Command = ProjectTreeCommand.ReferenceOnlineMbedLibrary },
				new MenuItem { Text = "Reference ESP32 Arduino Core", IconPath = "Icons/new/arduino16.png", Command = ProjectTreeCommand.ReferenceEsp32ArduinoCore }
			}
		};

		// This list holds a single ContextCommandId item. It must exist before ComponentMenu and
		// BuildMenu are built, since both embed this object.
		DebugMenu = new MenuItem
		{
			Text = "Debug",
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Debug a _Crash Dump", IconPath = "Icons/new/bomb16.png", Command = ContextCommandId.DebugCrashDump }
			}
		};

		// Three of these four items repeat ProjectMenu entries with the same CommandId values, as
		// separate objects. ShowCMakeLog appears only in this list.
		CMakeConfigMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Show _CMake Configuration Log", IconPath = "Icons/CMake/log.png", Command = CommandId.ShowCMakeLog },
				new MenuItem { Text = "C_ancel CMake Initialization", IconPath = "Icons/CMake/cancel.png", Command = CommandId.CancelCMakeInitialization },
				new MenuItem { Text = "_Reload CMake Project", IconPath = "Icons/CMake/refresh16.png", Command = CommandId.ReloadCMakeProject },
				new MenuItem { Text = "_Clean and Reconfigure CMake Project", IconPath = "Icons/CMake/refresh16red.png", Command = CommandId.CleanAndReconfigureCMake }
			}
		};

		// The list has six CommandId items. CopyUnderSourceControl is also offered in
		// ComponentMenu, with the same caption and icon but as a separate object.
		TargetMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Change&slash;Configure Target Device", IconPath = "Icons/09_chip.png", Command = CommandId.ChangeTargetDevice },
				new MenuItem { Text = "Configure with Renesas Smart Configurator", IconPath = "Icons/new/renesas.png", Command = CommandId.ConfigureWithSmartConfigurator },
				new MenuItem { Text = "Edit Embedded Frameworks", IconPath = "Icons/new/package.png", Command = CommandId.EditEmbeddedFrameworks },
				new MenuItem { Text = "Convert to a stand-alone BSP", IconPath = "Icons/new/configure.png", Command = CommandId.ConvertToStandaloneBsp },
				new MenuItem { Text = "Copy Under Source Control", IconPath = "Icons/new/CopyItem_16x.png", Command = CommandId.CopyUnderSourceControl },
				new MenuItem { Text = "Export to a regular BSP", IconPath = "Icons/new/exportchip.png", Command = CommandId.ExportToRegularBsp }
			}
		};

		// This list is returned for CommandId.ResourceMenu, and its two commands appear in no
		// other list.
		ResourceMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Open Resource Header File", IconPath = "Icons/new/cppfile16.png", Command = CommandId.OpenResourceHeader },
				new MenuItem { Text = "Go To Memory Explorer", IconPath = "Icons/09_chip.png", Command = CommandId.GoToMemoryExplorer }
			}
		};

		// This list is returned for CommandId.EmbeddedResourceMenu. Like ResourceMenu, its two
		// commands appear nowhere else in the catalog.
		EmbeddedResourceMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Add Embedded Resource(s)", IconPath = "Icons/new/field16.png", Command = CommandId.AddEmbeddedResources },
				new MenuItem { Text = "Embed Another Target", IconPath = "Icons/TOOLWND/09_console.png", Command = CommandId.EmbedAnotherTarget }
			}
		};

		// This is a one-item list, and ChangeLinkerScript is used only here.
		LinkerMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Change Linker Script", IconPath = "Icons/new/script16.png", Command = CommandId.ChangeLinkerScript }
			}
		};

		// Its one item equals the last CommandId item of FileContextMenu in caption, icon and
		// command, but it is a distinct object.
		CopyMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Copy To Project Directory", IconPath = "Icons/new/CopyItem_16x.png", Command = CommandId.CopyToProjectDirectory }
			}
		};

		// The list has twenty-one children. The shared AddMenu and DebugMenu sit at the second and
		// third positions, between Set as Startup Target and Manage Component Dependencies, and
		// show as the named submenus "Add" and "Debug". Its Open Terminal Here item uses
		// CommandId.OpenTerminalHere, a different command from the KernelCommand member with the
		// same caption in FileContextMenu. Four items carry no IconPath.
		ComponentMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Set as Startup Target", Command = CommandId.SetAsStartupTarget },
				AddMenu,
				DebugMenu,
				new MenuItem { Text = "Manage Component Dependencies", IconPath = "Icons/CMake/reference.png", Command = CommandId.ManageComponentDependencies },
				new MenuItem { Text = "Open Terminal Here", IconPath = "Icons/CMake/terminal16.png", Command = CommandId.OpenTerminalHere },
				new MenuItem { Text = "Build Target(s)", IconPath = "Icons/CMake/build16.png", Command = CommandId.BuildTargets },
				new MenuItem { Text = "Install Target(s)", IconPath = "Icons/CMake/FileUpload_6026.png", Command = CommandId.InstallTargets },
				new MenuItem { Text = "Step into Target Definition", IconPath = "Icons/CMake/DebugCMake.png", Command = CommandId.StepIntoTargetDefinition },
				new MenuItem { Text = "Clean Target", Command = CommandId.CleanTarget },
				new MenuItem { Text = "Set as Main Component", Command = CommandId.SetAsMainComponent },
				new MenuItem { Text = "Disable Unit Tests for this Component", IconPath = "Icons/new/notest16.png", Command = CommandId.DisableUnitTestsForComponent },
				new MenuItem { Text = "Disable for Current Platform", IconPath = "Icons/CMake/ban16.png", Command = CommandId.DisableForCurrentPlatform },
				new MenuItem { Text = "Enable for Current Platform", IconPath = "Icons/CMake/include16.png", Command = CommandId.EnableForCurrentPlatform },
				new MenuItem { Text = "Disable Code Coverage", IconPath = "Icons/new/nocoverage16.png", Command = CommandId.DisableCodeCoverage },
				new MenuItem { Text = "Enable Code Coverage", IconPath = "Icons/new/coverage16.png", Command = CommandId.EnableCodeCoverage },
				new MenuItem { Text = "Convert to a Stand-alone Framework", IconPath = "Icons/new/ExportPackage.png", Command = CommandId.ConvertToStandaloneFramework },
				new MenuItem { Text = "Customize Embedded Framework", IconPath = "Icons/new/configure.png", Command = CommandId.CustomizeEmbeddedFramework },
				new MenuItem { Text = "Edit Framework Properties", IconPath = "Icons/cmake/properties.png", Command = CommandId.EditFrameworkProperties },
				new MenuItem { Text = "Copy Under Source Control", IconPath = "Icons/new/CopyItem_16x.png", Command = CommandId.CopyUnderSourceControl },
				new MenuItem { Text = "Configure with IXVIRO32CubeMX", IconPath = "Icons/new/ixviro32cubemx16.png", Command = CommandId.ConfigureWithIxviro32CubeMX },
				new MenuItem { Text = "Debug Target Properties", Command = CommandId.DebugTargetProperties }
			}
		};

		// Its only child is AddMenu, so GetMenuFor(CommandId.ApplicationMenu) yields a list
		// holding a single "Add" submenu. ModuleMenu and LibraryMenu are built the same way but
		// are separate wrapper objects with their own arrays.
		ApplicationMenu = new MenuItem
		{
			Children = new MenuItem[] { AddMenu }
		};

		// EnableUnitTestsForComponent here is the counterpart of DisableUnitTestsForComponent in
		// ComponentMenu. The two sit in different lists, reached through CommandId.TestSetupMenu
		// and CommandId.ComponentMenu respectively. Two of the three items have no icon.
		TestSetupMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Enable Building of Unit Tests for the Project", IconPath = "Icons/new/test16.png", Command = CommandId.EnableUnitTestsForProject },
				new MenuItem { Text = "Create Unit Tests for this Component", Command = CommandId.CreateUnitTests },
				new MenuItem { Text = "Enable Unit Tests for this Component", Command = CommandId.EnableUnitTestsForComponent }
			}
		};

		// All six CommandId items here are used only in this list, and the two add-partition
		// entries share one icon.
		PartitionMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Regenerate Partition Table", IconPath = "Icons/cmake/build16.png", Command = CommandId.RegeneratePartitionTable },
				new MenuItem { Text = "Make Partition Table Editable", IconPath = "Icons/new/edit16.png", Command = CommandId.MakePartitionTableEditable },
				new MenuItem { Text = "Rescan Partition Table", IconPath = "Icons/cmake/refresh16.png", Command = CommandId.RescanPartitionTable },
				new MenuItem { Text = "Open Partition List File", IconPath = "Icons/new/file16.png", Command = CommandId.OpenPartitionListFile },
				new MenuItem { Text = "Add New SPIFFS Partition", IconPath = "Icons/new/add16.png", Command = CommandId.AddSpiffsPartition },
				new MenuItem { Text = "Add New Raw Partition", IconPath = "Icons/new/add16.png", Command = CommandId.AddRawPartition }
			}
		};

		// Two file operations are followed by the shared AddMenu, which is the last child here
		// rather than the first.
		FlashMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Dump Contents to File", IconPath = "Icons/new/exportchip.png", Command = CommandId.DumpContentsToFile },
				new MenuItem { Text = "Program from File", IconPath = "Icons/09_chip.png", Command = CommandId.ProgramFromFile },
				AddMenu
			}
		};

		// This is the KernelCommand counterpart of CMakeConfigMenu: a log item, then Cancel and
		// Reload entries. Those two repeat ProjectMenu's KernelCommand items as separate objects.
		KernelMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Show _View Configuration Log", IconPath = "Icons/CMake/log.png", Command = KernelCommand.ShowConfigurationLog },
				new MenuItem { Text = "C_ancel Project Initialization", IconPath = "Icons/CMake/cancel.png", Command = KernelCommand.CancelInitialization },
				new MenuItem { Text = "_Reload Kernel Project", IconPath = "Icons/CMake/refresh16.png", Command = KernelCommand.ReloadProject }
			}
		};

		// This list holds one KernelCommand item that is found in no other list.
		ExplorerMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "_Open in Solution Explorer", IconPath = "Icons/kernel/GoToDefinition_5575.png", Command = KernelCommand.OpenInSolutionExplorer }
			}
		};

		// This mirrors KernelMenu for ProjectTreeCommand, with the same first two captions bound
		// to ProjectTreeCommand members. They are followed by flash and terminal items that also
		// appear in ProjectMenu as separate objects.
		ProjectActionMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Show _View Configuration Log", IconPath = "Icons/CMake/log.png", Command = ProjectTreeCommand.ShowConfigurationLog },
				new MenuItem { Text = "C_ancel Project Initialization", IconPath = "Icons/CMake/cancel.png", Command = ProjectTreeCommand.CancelInitialization },
				new MenuItem { Text = "_Reload Project", IconPath = "Icons/CMake/refresh16.png", Command = ProjectTreeCommand.ReloadProject },
				new MenuItem { Text = "_Program FLASH Memory", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.ProgramFlash },
				new MenuItem { Text = "_Erase FLASH Memory", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.EraseFlash },
				new MenuItem { Text = "Open Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.OpenSmartTerminal }
			}
		};

		// The first child is the shared AddMenu. "Debug Target Properties" here uses ProjectTreeCommand,
		// not the CommandId member used in ComponentMenu, so the same caption runs a command from
		// a different type.
		TerminalMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				AddMenu,
				new MenuItem { Text = "Open Smart Terminal", IconPath = "Icons/CMake/terminal16.png", Command = ProjectTreeCommand.OpenSmartTerminal },
				new MenuItem { Text = "Open component Makefile", IconPath = "Icons/new/file16.png", Command = ProjectTreeCommand.OpenComponentMakefile },
				new MenuItem { Text = "Debug Target Properties", Command = ProjectTreeCommand.DebugTargetProperties }
			}
		};

		// The content is the same as ApplicationMenu and LibraryMenu, reached here through
		// ProjectTreeCommand.ModuleMenu.
		ModuleMenu = new MenuItem
		{
			Children = new MenuItem[] { AddMenu }
		};

		// This is a third single-child wrapper around AddMenu. Replacing its Children leaves
		// ModuleMenu and ApplicationMenu unchanged, because each owns its own array.
		LibraryMenu = new MenuItem
		{
			Children = new MenuItem[] { AddMenu }
		};

		// The list has two ProjectTreeCommand items, neither with an icon, and both appear only
		// here.
		UnitTestMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Add a new Mbed Test Binary", Command = ProjectTreeCommand.AddMbedTestBinary },
				new MenuItem { Text = "Enable Building of Unit Tests", Command = ProjectTreeCommand.EnableUnitTests }
			}
		};

		// DisableSelectedTests lives here, while EnableSelectedTests is in TestEnableMenu. The
		// disable and enable actions therefore come from different GetMenuFor requests. The shared
		// AddMenu leads the list.
		TestRunMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				AddMenu,
				new MenuItem { Text = "Disable Selected Test(s)", Command = ProjectTreeCommand.DisableSelectedTests },
				new MenuItem { Text = "Build Selected Test(s)", IconPath = "Icons/CMake/build16.png", Command = ProjectTreeCommand.BuildSelectedTests },
				new MenuItem { Text = "Run Selected Test(s) in Terminal", IconPath = "Icons/new/test16.png", Command = ProjectTreeCommand.RunSelectedTestsInTerminal },
				new MenuItem { Text = "Debug Selected Test Case", IconPath = "Icons/CMake/PlayHS.png", Command = ProjectTreeCommand.DebugSelectedTest }
			}
		};

		// This list holds only the enable counterpart of the disable item in TestRunMenu.
		TestEnableMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Enable Selected Test(s)", Command = ProjectTreeCommand.EnableSelectedTests }
			}
		};

		// The "_Program FLASH Memory" caption here runs ProjectTreeCommand.ProgramFolderFlash. In
		// ProjectMenu and ProjectActionMenu the same caption runs the ProgramFlash member instead.
		FolderMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				AddMenu,
				new MenuItem { Text = "_Rescan Folder", IconPath = "Icons/CMake/refresh16.png", Command = ProjectTreeCommand.RescanFolder },
				new MenuItem { Text = "_Program FLASH Memory", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.ProgramFolderFlash }
			}
		};

		// The shared AddMenu comes first, then six ProjectTreeCommand items. RegenerateAllBsps
		// here differs from the RegenerateBsp item in BspMenu.
		PlatformMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				AddMenu,
				new MenuItem { Text = "Rebuild Platform with XSCT", IconPath = "Icons/CMake/build16.png", Command = ProjectTreeCommand.RebuildPlatform },
				new MenuItem { Text = "Restore Platform Folder", IconPath = "Icons/CMake/build16red.png", Command = ProjectTreeCommand.RestorePlatformFolder },
				new MenuItem { Text = "Clean Platform with XSCT", Command = ProjectTreeCommand.CleanPlatform },
				new MenuItem { Text = "Load Bitstream into FPGA", IconPath = "Icons/09_chip.png", Command = ProjectTreeCommand.LoadBitstream },
				new MenuItem { Text = "Configure Vitis BSP(s)", IconPath = "Icons/new/configure.png", Command = ProjectTreeCommand.ConfigureVitisBsps },
				new MenuItem { Text = "Regenerate all BSPs", IconPath = "Icons/CMake/refresh16red.png", Command = ProjectTreeCommand.RegenerateAllBsps }
			}
		};

		// DebugMenu is shared with ComponentMenu. "Configure Vitis BSP(s)" with
		// ProjectTreeCommand.ConfigureVitisBsps also appears in ProjectMenu, PlatformMenu and BspMenu as
		// separate instances.
		BuildMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Build", IconPath = "Icons/CMake/build16.png", Command = ProjectTreeCommand.Build },
				new MenuItem { Text = "Clean", Command = ProjectTreeCommand.Clean },
				new MenuItem { Text = "Configure Vitis BSP(s)", IconPath = "Icons/new/configure.png", Command = ProjectTreeCommand.ConfigureVitisBsps },
				new MenuItem { Text = "Set as Startup Target", Command = ProjectTreeCommand.SetAsStartupTarget },
				DebugMenu,
				new MenuItem { Text = "Pin a resource folder", IconPath = "Icons/CMake/ResourceFolderClosed.png", Command = ProjectTreeCommand.PinResourceFolder },
				new MenuItem { Text = "Manage References", IconPath = "Icons/CMake/reference.png", Command = ProjectTreeCommand.ManageReferences }
			}
		};

		// AddMenu is followed by three system-project actions that are used only in this list.
		SystemProjectMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				AddMenu,
				new MenuItem { Text = "Build System Project", IconPath = "Icons/CMake/build16.png", Command = ProjectTreeCommand.BuildSystemProject },
				new MenuItem { Text = "Clean System Project", Command = ProjectTreeCommand.CleanSystemProject },
				new MenuItem { Text = "Generate SD Card Image", IconPath = "Icons/new/sdcard16.png", Command = ProjectTreeCommand.GenerateSdCardImage }
			}
		};

		// The list has three ProjectTreeCommand items. ImportApplication and RegenerateBsp appear
		// only here, while ConfigureVitisBsps is a separate instance of an item also built
		// elsewhere.
		BspMenu = new MenuItem
		{
			Children = new MenuItem[]
			{
				new MenuItem { Text = "Configure Vitis BSP(s)", IconPath = "Icons/new/configure.png", Command = ProjectTreeCommand.ConfigureVitisBsps },
				new MenuItem { Text = "Import an externally built Application", IconPath = "Icons/New/open16.png", Command = ProjectTreeCommand.ImportApplication },
				new MenuItem { Text = "Regenerate BSP", IconPath = "Icons/CMake/refresh16.png", Command = ProjectTreeCommand.RegenerateBsp }
			}
		};
	}
}
