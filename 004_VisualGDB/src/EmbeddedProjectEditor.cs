/*
 * Turns user edits of an embedded CMake project into changes to its CMake statements, target
 * properties and framework package files. Edits arrive through GUI actions or base-class
 * overrides, and each one goes to the owning target: the BSP target, the startup target, a test
 * framework or a stand-alone framework. Most edits write properties through sessions or
 * GetTargetProperties, insert statements into a CMakeLists document, or load, change and save an
 * EFP.xml package, then call project.ReloadConfigurations so the code model picks up the result.
 * Framework-package edits instead set pendingRefresh, which OnRefreshing turns into one
 * BeginRefresh.
 */
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using VisualGDB.TestEngine;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

class EmbeddedProjectEditor : CMakeEditManager
{
	/// <summary>
	/// The CMake project being edited; it supplies the target list, the startup target, the
	/// toolchain details and the reload calls used after each edit.
	/// </summary>
	readonly BspCMakeProject project;

	/// <summary>
	/// Uses the "embedded" folder under the target definitions directory for component lookup, with
	/// the base class location passed as the third argument so lookups can fall back to it.
	/// </summary>
	protected override ComponentLocation GetBaseDefinitions()
	{
		return new ComponentLocation(Path.Combine(project.TargetDefinitions.Directory, "embedded"), Diagnostics2.Log, base.GetBaseDefinitions());
	}

	public EmbeddedProjectEditor(BspCMakeProject bspProject) : base(bspProject) { project = bspProject; }


	/// <summary>
	/// Looks up a target node by a stored reference. A match on reference.Name returns at once.
	/// Otherwise it checks the build rule of each target: when ruleName is given, the rule
	/// definition must be named ruleName or alternativeRuleName, and the rule's backtrace line and
	/// file must equal the reference location. If several targets pass, the last one in TargetNodes
	/// wins. Targets without a build rule are skipped. Null means nothing matched.
	/// </summary>
	private CMakeTargetItem FindTarget(CMakeTargetReference reference, string ruleName, string alternativeRuleName = null)
	{
		CMakeTargetItem match = null;

		foreach (var item in project.TargetNodes)
		{
			if (reference.Name != null && item.Target.RawModel.name == reference.Name)
				return item;
			var rule = item.Target.BuildRule;
			if (rule == null)
				continue;
			{
				if (ruleName != null && rule.Definition?.Name != ruleName && rule.Definition?.Name != alternativeRuleName)
					continue;
			}
			if (rule.Statement.Backtrace.LineNumber == reference.Location.LineNumber && NativePath.IsSamePath(rule.Statement.Backtrace.RawFilePath, reference.Location.RawFilePath))
				match = item;
		}

		return match;
	}

	/// <summary>
	/// Writes an edited profile back into the project and returns the startup target. The BSP
	/// target must exist and use a "bsp" or "standalone_bsp" rule, or this throws before anything
	/// is written. When there is no startup target, the linker script, memory list and test
	/// settings are not written to it. The memory file is saved only when the profile has extra
	/// memories and a memory list path.
	/// </summary>
	public CMakeTargetItem CommitEmbeddedProfile(VisualGDB.Backend.Subsystems.Project.EmbeddedProfile profile, string hint = null)
	{
		var settings = profile as ArmToolchainSettings;
		if (settings == null) throw new Exception("Cannot commit embedded profile that was not derived from CMake");

		var bspTarget = FindTarget(settings.BSPReference, "bsp", "standalone_bsp");
		if (bspTarget == null)
			throw new Exception($"No BSP target matches {settings.BSPReference.Location.RawFilePath}:{settings.BSPReference.Location.LineNumber}");

		// A property session for the BSP target; WriteBspProperties fills it from the profile and
		// resolves project files through GetProjectFile.
		var bspProperties = CreateSession(bspTarget, null);
		ImportToolsUtilities.WriteBspProperties(bspProperties, profile, project.ProjectLocation.Path, GetProjectFile);

		var startupTarget = project.GetStartupTarget(false);

		var startupProperties = startupTarget == null ? null : CreateSession(startupTarget, null);
		if (!string.IsNullOrEmpty(profile.EditableLinkerScriptFile) && startupProperties != null)
			PropertyExtensions.SetString(startupProperties.FindProperty("ld.script", true), profile.EditableLinkerScriptFile);

		if (startupProperties != null)
			PropertyExtensions.SetString(startupProperties.FindProperty("target.memlist_file", true), settings.MemoryListFile);

		if (profile.ExtraMemories != null && settings.MemoryListFile != null)
			BSPEngine.XmlTools.SaveObject(settings.ExtraMemories, ImportToolsUtilities.GetMemoryListFile(settings));

		// A null TestFrameworkID means unit tests are off. Only tests.enable is cleared, and any
		// earlier framework reference properties are left as they were.
		if (profile.TestFrameworkID == null)
		{
			if (startupProperties != null)
				PropertyExtensions.SetBool(startupProperties.FindProperty("tests.enable", true), false);
		}
		else
		{
			if (startupProperties != null)
				PropertyExtensions.SetBool(startupProperties.FindProperty("tests.enable", true), true);

			// Defaults to the startup target. The settings go to the test framework target only
			// when TestFWReference is valid and a "testfw" rule at that location is found.
			var configProperties = startupProperties; //Try to use the explicit config file from the test framework

			if (settings.TestFWReference.IsValid)
			{
				var fw = FindTarget(settings.TestFWReference, "testfw");
				if (fw != null)
					configProperties = CreateSession(fw, null);
			}
			if (configProperties != null)
			{
				// BeginUpdate groups the ID and configuration writes, so they are applied together
				// when the using block ends.
				using (configProperties.BeginUpdate())
				{
					PropertyExtensions.SetString(configProperties.FindProperty("tests.fwref.id", true), profile.TestFrameworkID);
					PropertyExtensions.SetList(configProperties.FindProperty("tests.fwref.configuration", true), ImportToolsUtilities.ToListItems(profile.TestFrameworkProperties));
				}
			}
		}

		return startupTarget;
	}

	/// <summary>
	/// Loads the profile and MCU of a BSP target and passes them to confirm, which may change the
	/// profile. Only when confirm returns true is the profile committed and the project reloaded.
	/// Otherwise nothing is written.
	/// </summary>
	public void EditProfileIfConfirmed(ProjectModel2.ProjectTarget target, Func<VisualGDB.Backend.Subsystems.Project.EmbeddedProfile, BSPEngine.LoadedBSP.ConfiguredMCU, bool> confirm)
	{
		LoadProfile(target, out VisualGDB.Backend.Subsystems.Project.EmbeddedProfile profile, out BSPEngine.LoadedBSP.ConfiguredMCU mcu);
		if(!confirm(profile, mcu))
			return;
		CommitEmbeddedProfile(profile, null);
		project.ReloadConfigurations();
	}

	/// <summary>
	/// Builds a profile from the target with only the middle reference set. The target state must
	/// be BspData with a loaded toolchain, or this throws "Missing toolchain object". The MCU is
	/// resolved with the directory of the target's CMake file as base.
	/// </summary>
	private static void LoadProfile(ProjectModel2.ProjectTarget target, out VisualGDB.Backend.Subsystems.Project.EmbeddedProfile profile, out BSPEngine.LoadedBSP.ConfiguredMCU mcu)
	{
		var reference = new CMakeTargetReference(target);
		profile = ImportToolsUtilities.CreateProjectProfile(default(CMakeTargetReference), reference, default(CMakeTargetReference));
		var bspData = target.State as FrameworkKinds.BspData;
		var toolchain = (bspData?.LoadedBsp.Toolchain) ?? throw new Exception("Missing toolchain object");
		mcu = BspContext.ResolveMCU(toolchain, null/*Configuration can be inferred from the profile*/, profile, System.IO.Path.GetDirectoryName(reference.Location.RawFilePath), null, ContextFlags.ProjectLoad);
	}

	public PropertySet GetConfigurationFor(CMakeTargetItem item)
	{
		return CreateSession(item, null);
	}

	/// <summary>
	/// Writes a key/value map into an item's properties in one update. A missing key creates its
	/// property, because FindProperty is called with true. Bool values go through SetBool. Any
	/// other value is stored as its ToString text, and a null value stores null. A null map leaves
	/// the item untouched.
	/// </summary>
	public void ApplyConfigurationValues(CMakeTargetItem item, Dictionary<string, object> values)
	{
		if (values == null)
			return;

		var properties = GetConfigurationFor(item);
		using (properties.BeginUpdate())
		{
			foreach (var pair in values)
			{
				var val = properties.FindProperty(pair.Key, true);
				var value = pair.Value;
				if (value is bool)
				{
					var flag = (bool)value;
					PropertyExtensions.SetBool(val, flag);
				}
				else PropertyExtensions.SetString(val, pair.Value?.ToString());
			}
		}
	}

	/// <summary>
	/// Build-framework files get the handle from ImportToolsUtilities.CheckBuildFrameworkFile.
	/// Every other path falls through to the base class.
	/// </summary>
	public override BuildStatement CreateFileHandle(string path)
	{
		var result = ImportToolsUtilities.CheckBuildFrameworkFile(path);
		if (result.b)
			return result;
		return base.CreateFileHandle(path);
	}


	/// <summary>
	/// Linker flags without ApplyToBspTarget are applied to the given target unchanged.
	/// </summary>
	public override void ApplyLinkerSettings(ProjectModel2.ProjectTarget target, BuildFlagDefinition flag)
	{

		// Linker flags flagged ApplyToBspTarget are redirected to the BSP target behind the framework. This
		// throws if the target is not a BspFramework.
		if (flag.Linker?.ApplyToBspTarget ?? false)
			target = ((target.State as FrameworkKinds.BspFramework)?.BspTarget) ?? throw new Exception($"Could not find a BSP target for {target.RawModel?.name}");

		base.ApplyLinkerSettings(target, flag);
	}




	/// <summary>
	/// Adjusts the keyword set used to match target types to the toolchain. For any valid subtype,
	/// "GCC" is removed first. ARMCC then adds "ARMCC". ArmClangGNU adds "ARMCLANG" and puts "GCC"
	/// back. IAR adds "IAR". Other valid subtypes end up with "GCC" removed and nothing added.
	/// Separately, a toolchain name starting with "arm-" adds "ARM".
	/// </summary>
	protected override HashSet<string> GetTargetTypeKeywords(ProjectModel2.ProjectTarget target)
	{
		var hs = base.GetTargetTypeKeywords(target);
		var t = project.ToolchainSubtype;

		if (t != BSPEngine.ToolchainSubtype.Invalid)
		{
			hs.Remove("GCC");
			switch (t)
			{
				case BSPEngine.ToolchainSubtype.ARMCC:
					hs.Add("ARMCC");
					break;
				case BSPEngine.ToolchainSubtype.ArmClangGNU:
					hs.Add("ARMCLANG");
					hs.Add("GCC");
					break;
				case BSPEngine.ToolchainSubtype.IAR:
					hs.Add("IAR");
					break;
			}
		}
		if (project.ToolchainName?.StartsWith("arm-") ?? false)
			hs.Add("ARM");

		return hs;
	}


	/// <summary>
	/// Includes or excludes a target for one platform. enabled=true means the platform must not be
	/// listed in target.excluded_platforms. Without an explicit platform, the active
	/// configuration's implicit platform name is used. Targets whose property is not a registry
	/// list throw. The list is changed, and the project reloaded, only when the current state
	/// differs from the requested one, so a repeated call does nothing.
	/// </summary>
	public void SetExcludedPlatform(ProjectModel2.ProjectTarget target, bool enabled, string platform = null)
	{
		var properties = GetTargetProperties(target);
		var platformName = platform ?? (project.ActiveConfiguration?.ImplicitPlatformName) ?? throw new Exception("Could not determine the active platform name");
		var list = (properties.FindProperty("target.excluded_platforms", false) as VariableModel.IRegistry) ?? throw new Exception($"This target type does not support per-platform flags.");
		var excluded = PropertyExtensions.GetList(list).Contains(platformName);
		var shouldExclude = !enabled;
		if (excluded != shouldExclude)
		{	//State changes
			if (shouldExclude)
				list.Find(null, InsertPosition.After, platformName);
			else
			{
				foreach (var val in list.Entries)
				{
					if (val.Label2 == platformName)
					{
						list.Contains(val);
						break;
					}
				}
			}
			project.ReloadConfigurations();
		}
	}

	/// <summary>
	/// Keeps the BSP and test framework entries apart from the flat reference list, so that
	/// ApplyReferenceChanges and OnReferencesAccepted can check and apply them on their own.
	/// </summary>
	class TargetReferenceSet : EditableReferenceSet
	{
		public List<EditableTargetReference> Bsps;
		public List<EditableTargetReference> TestFrameworks;
	}

	/// <summary>
	/// Sorts a target's references for the editor: BSPs first, then test frameworks, then the rest.
	/// BSP and test framework entries get special syntax, are editable and show the device or
	/// framework name as a path hint. Framework references that are not StandaloneEFP are skipped
	/// by continue, so they are left out of the rebuilt set entirely.
	/// </summary>
	protected override void PrepareReferences(ProjectModel2.ProjectTarget target, ref EditableReferenceSet references)
	{
		var bsps = new List<EditableTargetReference>();
		var fws = new List<EditableTargetReference>();
		var other = new List<EditableTargetReference>();

		foreach (var r in references.References)
		{
			var data = (r.Tag as ProjectModel2.ProjectTarget)?.State;
			if (data is FrameworkKinds.TestFrameworkData tf)
			{
				fws.Add(r);
				r.Icon = ProjectReferenceIcon.TestFramework;
				r.UsesSpecialSyntax = r.IsEditable = true;
				r.PathHint = " (" + tf.Framework?.Name + ")";
			}
			else if(data is FrameworkKinds.BspData bspData)
			{
				bsps.Add(r);
				r.Icon = ProjectReferenceIcon.BSP;
				r.UsesSpecialSyntax = r.IsEditable = true;
				r.PathHint = $" ({bspData.DeviceName})";
			}
			else if(data is FrameworkKinds.FrameworkData frameworkData)
			{
				if (frameworkData.Type != EmbeddedFrameworkType.StandaloneEFP)
					continue;
				r.Icon = ProjectReferenceIcon.StandAloneFramework;
				r.PathHint = $" ({frameworkData.Caption})";
				other.Add(r);
			}
			else
				other.Add(r);
		}

		// References is rebuilt from the three lists, so the order shown follows this grouping
		// rather than the original order.
		references = new TargetReferenceSet() { References = bsps.Concat(fws).Concat(other).ToArray(), Bsps = bsps, TestFrameworks = fws };
	}

	/// <summary>
	/// Validation runs first through OnReferencesAccepted, so a bad selection throws before any
	/// property is written. Selecting the target named "BSP" or "TESTFW" stores an empty alias,
	/// meaning the default name. Deselecting every test framework stores a null alias. tests.enable
	/// is written only for CMakeProjectData targets.
	/// </summary>
	protected override void ApplyReferenceChanges(ProjectModel2.ProjectTarget target, TargetRecord record, TargetState state, BuildTargetInfo2 info, EditableReferenceSet references, ref bool changed)
	{
		OnReferencesAccepted(references);

		if (references is TargetReferenceSet rr)
		{
			if (rr.Bsps.FirstOrDefault(t => t.HasChanged) != null)
			{
				var sel = rr.Bsps.SingleOrDefault(t => t.IsSelected)?.Tag as ProjectModel2.ProjectTarget ?? throw new Exception("Failed to locate new BSP");
				PropertyExtensions.SetString(record.Properties.FindProperty("bsp.alias", true), sel.RawModel.name == "BSP" ? "" : sel.RawModel.name);
				changed = true;
			}

			if (rr.TestFrameworks.FirstOrDefault(t => t.HasChanged) != null)
			{
				var sel = rr.TestFrameworks.SingleOrDefault(t => t.IsSelected)?.Tag as ProjectModel2.ProjectTarget;
				if (target.State is FrameworkKinds.CMakeProjectData)
					PropertyExtensions.SetBool(record.Properties.FindProperty("tests.enable", true), sel != null);
				PropertyExtensions.SetString(record.Properties.FindProperty("tests.alias", true), sel?.RawModel?.name == "TESTFW" ? "" : sel?.RawModel?.name);
				changed = true;

			}

		}

		base.ApplyReferenceChanges(target, record, state, info, references, ref changed);
	}

	/// <summary>
	/// Checks a reference set before it is applied. These rules apply only to groups where some
	/// entry changed: exactly one BSP must stay selected, and at most one test framework. For
	/// example, unticking the only BSP, or ticking two test frameworks, throws.
	/// </summary>
	protected override void OnReferencesAccepted(EditableReferenceSet references)
	{
		base.OnReferencesAccepted(references);

		if (references is TargetReferenceSet rr)
		{
			if (rr.Bsps.FirstOrDefault(t => t.HasChanged) != null)
			{
				if (rr.Bsps.Count(t => t.IsSelected) != 1)
					throw new Exception($"Embedded projects must reference exactly 1 BSP");
			}


			if (rr.TestFrameworks.FirstOrDefault(t => t.HasChanged) != null)
			{
				if (rr.TestFrameworks.Count(t => t.IsSelected) > 1)
					throw new Exception($"Embedded projects cannot reference more than 1 test framework");
			}

		}
	}


	/// <summary>
	/// Turns a framework into a stand-alone import_framework statement. The statement goes into the
	/// CMake file of the startup target, or into the project's CMakeLists.txt when there is none.
	/// The window's returned Directory is null on cancel, and then nothing is changed.
	/// </summary>
	public void EditStandaloneFramework(ProjectModel2.ProjectTarget target, FrameworkKinds.FrameworkData framework)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			return;

		var tp = project.GetStartupTarget(false)?.Target;
		var src = tp?.BuildRule?.Location.RawFilePath;
		if (src == null)
			src = Path.Combine(project.ProjectLocation.Path, "CMakeLists.txt");
		VisualGDB.Backend.Subsystems.Project.EmbeddedProfile source;
		BSPEngine.LoadedBSP.ConfiguredMCU mcu;
		LoadProfile(framework.BspTarget, out source, out mcu);
		var cw = StandaloneFrameworkWindow.Run(mcu, framework.FrameworkKey, Path.GetDirectoryName(src));
		if (cw.Directory == null)
			return;

		var doc = GetProjectFile(src) ?? throw new Exception($"Failed to start editing {src}. Try saving all files.");
		CMakeStatement anch = null;
		// When the startup target's rule is known, the new statement is placed before the
		// statement at that rule's line number minus one. Otherwise it is inserted with a null
		// anchor and InsertPosition.After.
		if (tp != null && tp.BuildRule?.Location.RawFilePath != null)
			anch = doc.GetStatement(tp.BuildRule.Location.LineNumber - 1);

		// PATH is relative to the CMake file's folder and uses forward slashes, so the statement
		// looks the same on every host. A framework in a "fw" subfolder next to the file becomes
		// "PATH fw".
		var item = new List<string> { "NAME", cw.TargetName, "PATH", NativePath.GetRelativePath2(Path.GetDirectoryName(src), cw.Directory, false).Replace('\\', '/') };

		if(framework.BspTarget.RawModel.name != "BSP")
		{	//Preserve user-requested BSP target name (and hence the default frameworks and properties)
			item.Add("BSP_ALIAS");
			item.Add(framework.BspTarget.RawModel.name);
		}

		// Each configuration entry becomes one KEY=VALUE argument after the named arguments. A
		// null configuration adds none.
		foreach (var pair in cw.Configuration.EnsureNotNull())
			item.Add($"{pair.Key}={pair.Value}");

		var cmd = new BuildRequest("import_framework", item.ToArray());
		doc.InsertStatement2(anch == null ? InsertPosition.After : InsertPosition.Before, anch, cmd, out int lineNo);

		// Removes the framework's ID and ClassID from the BSP profile's references, so the BSP
		// does not reference the framework the new statement now imports. A null ID or ClassID is
		// matched as an empty string.
		source.ReferencedFrameworks = source.ReferencedFrameworks?.Except(new[] { cw.Framework.ID ?? "", cw.Framework.ClassID ?? "" }).ToArray();

		CommitEmbeddedProfile(source);
		if (tp != null && cw.ReferenceFromStartupTarget)
			base.GetReferencedProperties(tp).Properties[0].Find(null, InsertPosition.After, cw.TargetName);
		project.ReloadConfigurations();

	}

	/// <summary>
	/// Sets the BSP target as the BSPReference of the project's embedded CMake extension, then uses
	/// a temporary ProjectConfiguration, disposed by the using block, to apply the window's copy
	/// and subdirectory choices. Any failure, including a missing extension, is shown in a dialog
	/// rather than thrown.
	/// </summary>
	public void ConvertToStandaloneProject(ProjectModel2.ProjectTarget target)
	{
		try
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				return;

			var args = StandaloneProjectConversionWindow.Run(target.RawModel.name);

			var source = project.GetPropertyEditingInfo(null);
			if (source.CMakeInfo?.Extension is EmbeddedCMakeExtension extension)
				extension.BSPReference = new CMakeTargetReference(target ?? throw new Exception("Missing BSP target"));
			else
				throw new Exception("Failed to locate target extension");

			using (var p = new ProjectConfiguration(project.ProjectSettings, null, source, false, null, ContextFlags.Default))
				(p.BuildSubsystem as LicenseDataBlock).h1(null, args.CopyFiles, args.BSPSubdirectory, project);
			project.ReloadConfigurations();


		}
		catch (Exception ex) { Dialogs2.ReportException(ex, true); }
	}

	/// <summary>
	/// Copies a BSP or a test framework into a folder chosen by the user, then points the target at
	/// the copy. The default folder is a "BSP" or "TestFW" folder next to the project folder: for a
	/// project in C:\p\app, it is C:\p\BSP, stored as "../BSP". Other target kinds throw, and every
	/// error is reported in a dialog.
	/// </summary>
	public void CopyTargetUnderSourceControl(ProjectModel2.ProjectTarget target)
	{
		try
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				return;

			if (target.State is FrameworkKinds.BspData k)
			{
				if (string.IsNullOrEmpty(k.LoadedBsp.Directory))
					throw new Exception("Invalid BSP directory");

				var dir = BSPCopyWindow.Run(Path.GetFullPath(project.ProjectLocation.Path + @"\..\BSP"));
				Directory.CreateDirectory(dir);

				var oper = new BspCopier(k.LoadedBsp.Directory, dir);
				// The copy runs with a progress window whose cancel calls CancelCopy. A cancelled
				// copy throws out of this block before explicit_path is written.
				AppHost.RunWithProgress(oper.CopyFiles, "Copying BSP", "Copying BSP...", true, oper.CancelCopy);

				PropertyExtensions.SetString(GetTargetProperties(target).FindProperty("bsp.explicit_path", true), NativePath.GetRelativePath2(project.ProjectLocation.Path, dir, false).Replace('\\', '/'));
			}
			else if (target.State is FrameworkKinds.TestFrameworkData testFramework)
			{
				if (string.IsNullOrEmpty(testFramework.Directory))
					throw new Exception("Invalid test framework directory");

				var dir = BSPCopyWindow.Run(Path.GetFullPath(project.ProjectLocation.Path + @"\..\TestFW"));
				Directory.CreateDirectory(dir);

				var oper = new BspCopier(testFramework.Directory, dir);
				AppHost.RunWithProgress(oper.CopyFiles, "Copying Test Framework", "Copying Test Framework...", true, oper.CancelCopy);

				PropertyExtensions.SetString(GetTargetProperties(target).FindProperty("tests.fwref.explicit_path", true), NativePath.GetRelativePath2(project.ProjectLocation.Path, dir, false).Replace('\\', '/'));
			}
			else
				throw new Exception("Don't know how to copy this type of target under source control");
			project.ReloadConfigurations();
		}
		catch (Exception ex) { Dialogs2.ReportException(ex, true); }
	}

	/// <summary>
	/// Points a stand-alone BSP target back at the shared BSP that its package was made from (the
	/// newest installed version of the originating BSP), as a retarget does, once the user agrees;
	/// the files kept in the project stay where they are.
	/// </summary>
	public void RevertToShared(ProjectModel2.ProjectTarget target)
	{
		try
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				return;

			// The callback returns false when the user declines, and then EditProfileIfConfirmed
			// writes nothing. It throws when the BSP isn't loaded, has no OriginatingBSP or has no
			// installed shared copy.
			EditProfileIfConfirmed(target, (profile, mcu) =>
			{
				var bsp = (target.State as FrameworkKinds.BspData)?.LoadedBsp ?? throw new Exception("The BSP of this target is not loaded");
				string id = bsp.OriginatingBSP ?? throw new Exception("This BSP was not made from a shared BSP");
				var shared = AppHost.FrameworkCatalog.FindBsp(bsp.Toolchain, id, null) ?? throw new Exception("The shared BSP " + id + " is not installed");
				if (!Dialogs2.AskYesNo($"Use the shared BSP {shared.BSP.PackageDescription} {shared.BSP.PackageVersion} instead of the stand-alone one kept in the project?"))
					return false;
				// RelativeBSPPath is cleared, so the profile names the BSP only by package ID and
				// version.
				profile.BspID = shared.BSP.PackageID;
				profile.BspVersion = shared.BSP.PackageVersion;
				profile.RelativeBSPPath = null;
				return true;
			});
		}
		catch (Exception ex) { Dialogs2.ReportException(ex, true); }
	}

	/// <summary>
	/// Copies a directory tree and can be cancelled from another call. CancelCopy only sets a flag.
	/// The per-file callback checks that flag and throws OperationCanceledException, which stops
	/// Cleaner.CopyDirectoryTree at the next file.
	/// </summary>
	class BspCopier
	{
		readonly string sourceDirectory;
		readonly string targetDirectory;
		bool cancelled;

		public BspCopier(string source, string target)
		{
			sourceDirectory = source;
			targetDirectory = target;
		}

		/// <summary>
		/// Matches the per-file callback that Cleaner.CopyDirectoryTree takes. Both arguments are
		/// ignored, and it returns true for every file until cancelled.
		/// </summary>
		bool CheckCancelled(string file, bool flag)
		{
			if (cancelled)
				throw new OperationCanceledException();
			return true;
		}
		public void CopyFiles()
		{
			Cleaner.CopyDirectoryTree(sourceDirectory, targetDirectory, CheckCancelled);
		}
		public void CancelCopy()
		{
			cancelled = true;
		}
	}


	/// <summary>
	/// The settings of the last export in this editor's lifetime, passed back to the export window
	/// so the next export starts from them.
	/// </summary>
	BSPCopyingParameters exportSessionHint;

	/// <summary>
	/// Exports the stand-alone BSP of a target as a package. It needs the loaded profile and MCU,
	/// plus a known BspData.Source folder, or it throws before the window opens. Errors are
	/// reported in a dialog.
	/// </summary>
	public void ExportBspCopy(ProjectModel2.ProjectTarget target)
	{
		try
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				return;

			LoadProfile(target, out VisualGDB.Backend.Subsystems.Project.EmbeddedProfile source, out BSPEngine.LoadedBSP.ConfiguredMCU mcu);
			var bspData = target.State as FrameworkKinds.BspData;
			if (string.IsNullOrEmpty(bspData?.Source))
				throw new Exception("Unknown stand-alone BSP directory");

			var args = BSPExportWindow.Run(mcu, target, project.TargetNodes.ArraySelect(r => r.Target), exportSessionHint);
			exportSessionHint = args;

			BspExporter.ExportBsp(source, mcu, bspData.Source, args);
		}
		catch (Exception ex) { Dialogs2.ReportException(ex, true); }
	}


	/// <summary>
	/// For stand-alone framework package targets, new sources are recorded in the framework's
	/// EFP.xml instead of in CMake. Each path must resolve inside the framework folder and is
	/// stored as "$$SYS:FRAMEWORK_ROOT$$/" plus the relative path with forward slashes. For
	/// example, src\x.c under the root becomes "$$SYS:FRAMEWORK_ROOT$$/src/x.c". A path outside the
	/// folder throws before EFP.xml is touched. Other targets use the base behaviour.
	/// </summary>
	public override void AddSourceFolders(ProjectModel2.ProjectTarget target, ComponentEntry[] entries, ChangeBatch options, VirtualSourceFolder folder, SourceAdditionOptions mode = SourceAdditionOptions.Default)
	{
		if (target.State is FrameworkKinds.PackageData fw)
		{
			var root = fw.Directory ?? throw new Exception($"Unknown base directory for {target.RawModel.name}");
			var sources = new List<string>();
			foreach (var r in entries)
			{
				var s = NativePath.GetRelativePath2(root, r.k, false);
				if (Path.IsPathRooted(s) || s.StartsWith(".."))
					throw new Exception($"Embedded Frameworks can only contain sources inside the framework directory (i.e. {root})");
				sources.Add("$$SYS:FRAMEWORK_ROOT$$/" + s.Replace('\\', '/'));
			}

			// Distinct keeps a file that is added twice from appearing twice in
			// AdditionalSourceFiles, and EnsureNotNull lets the first addition work when the list
			// is null.
			UpdateFrameworkPackage(root, fw.FrameworkKey, v => v.AdditionalSourceFiles = v.AdditionalSourceFiles.EnsureNotNull().Concat(sources).Distinct().ToArray());
			GetOrCreateTargetRecord(ref target, ResolveMode.AddSources, UpdateFlags.SkipLoad).AddedSources.AddRange(entries.Select(v => v.k));
			if (folder != null)
			{
				foreach (var r in entries)
					folder.Files.Add(r.e);
			}

			// The package file changed outside CMake, so a refresh is queued through
			// pendingRefresh and started from OnRefreshing.
			pendingRefresh = true;
			project.OnProjectLoaded();

		}
		else
			base.AddSourceFolders(target, entries, options, folder, mode);
	}

	/// <summary>
	/// Set after a framework package edit and consumed by OnRefreshing, so each edit triggers one
	/// extra BeginRefresh.
	/// </summary>
	bool pendingRefresh;
	public override void OnRefreshing()
	{
		base.OnRefreshing();
		if (pendingRefresh)
		{
			// The flag is cleared before BeginRefresh, so an OnRefreshing call made during that
			// refresh sees false and doesn't start another.
			pendingRefresh = false;
			BeginRefresh();
		}
	}

	/// <summary>
	/// Opens the customization window on the package's framework entry. Cancelling throws
	/// OperationCanceledException inside the update callback, so UpdateFrameworkPackage stops
	/// before EFP.xml is saved. Only framework objects that are PackageData are accepted.
	/// </summary>
	public void AddStandaloneFramework(ProjectModel2.ProjectTarget target, FrameworkKinds.FrameworkData framework)
	{
		var fw = framework as FrameworkKinds.PackageData;
		if (fw == null)
			throw new Exception("Not a stand-alone framework");

		UpdateFrameworkPackage(fw.Directory, fw.FrameworkKey, d => { if (!CustomizeStandaloneFrameworkWindow.Run(d, fw.Directory)) throw new OperationCanceledException(); });
		project.CompleteLoad(false);
	}

	/// <summary>
	/// Edits a framework's configurable properties as "KEY=VALUE" list entries. For a stand-alone
	/// package they are stored in the target's own self.configuration. For any other framework they
	/// are stored in the BSP target's bsp.frameworks.configuration. A framework with no property
	/// groups throws. Cancelling the window, which returns null, leaves the list unchanged.
	/// </summary>
	public void ConfigureFrameworkProperties(ProjectModel2.ProjectTarget target, FrameworkKinds.FrameworkData framework)
	{
		var fw = framework.Definition ?? throw new Exception($"Unknown framework");
		if ((fw.ConfigurableProperties?.PropertyGroups?.Count ?? 0) == 0)
			throw new Exception($"The framework does not define any configurable properties");

		VariableModel.IPropertyContainer cfgProp;
		if (framework is FrameworkKinds.PackageData)
			cfgProp = GetTargetProperties(target).FindProperty("self.configuration", true);
		else
		{
			var lib = framework.BspTarget ?? throw new Exception($"Failed to locate the BSP");
			cfgProp = GetTargetProperties(lib).FindProperty("bsp.frameworks.configuration", true);
		}

		// Each entry is split at '='. For an entry without '=', the whole text and an empty string
		// are passed as the fallback key and value.
		var vals = PropertyExtensions.GetList(cfgProp).Select(s => KeyValueSplitter.SplitAtNearestSeparator(s, '=', s, "")).ToOverridingDictionary(t => t.Key, t => t.Value);
		var res = VisualGDB.Common_GUI.WPF.Embedded.Classic.EditFrameworkPropertiesWindow.Run(fw, vals);
		if (res != null)
			PropertyExtensions.SetList(cfgProp, res.Select(v => $"{v.Key}={v.Value}").ToArray());
	}

	/// <summary>
	/// Removes a framework from the BSP target's bsp.frameworks list, together with every framework
	/// it requires, directly or through other frameworks. The user must confirm first, and
	/// declining throws OperationCanceledException.
	/// </summary>
	public void RemoveFramework(ProjectModel2.ProjectTarget target, FrameworkKinds.FrameworkData framework)
	{
		var lib = framework.BspTarget ?? throw new Exception($"Failed to locate the BSP");
		LoadProfile(lib, out VisualGDB.Backend.Subsystems.Project.EmbeddedProfile source, out BSPEngine.LoadedBSP.ConfiguredMCU mcu);

		// The lookup covers frameworks of the BSP that are compatible with the MCU, plus the
		// catalog frameworks for the toolchain. Catalog entries are added second and replace BSP
		// entries with the same key. Each framework is stored under both its ID and its ClassID,
		// or under an empty key when ClassID is null.
		var all = new Dictionary<string, BSPEngine.EmbeddedFramework>();
		if (mcu?.BSP?.BSP?.Frameworks != null)
		{
			foreach (var u in mcu.BSP.BSP.Frameworks)
				if (u.IsCompatibleWithMCU(mcu.ExpandedMCU.ID))
					all[u.ID] = all[u.ClassID ?? ""] = u;
		}

		if (mcu?.BSP?.Toolchain != null)
		{
			foreach (var u in AppHost.FrameworkCatalog.EnumerateEmbeddedFrameworks(mcu.BSP.Toolchain))
				all[u.ID] = all[u.ClassID ?? ""] = u;
		}

		var found = all.GetOrDefault(framework.FrameworkKey) ?? throw new Exception($"Failed to locate framework");

		var list = new HashSet<string>() { found.IDForReferenceList };

		// Grows the set until a pass adds nothing. Each pass walks a snapshot made with ToArray,
		// so new IDs are expanded in the next pass. For example, if A requires B and B requires C,
		// pass 1 adds B, pass 2 adds C and pass 3 stops. Required IDs that are not in the lookup
		// are ignored.
		for (; ; )
		{
			var nc = list.Count;
			foreach (var id in list.ToArray())
			{
				if (!all.TryGetValue(id, out var fw))
					continue;
				if (fw?.RequiredFrameworks != null)
					foreach (var r in fw.RequiredFrameworks)
						if (all.TryGetValue(r, out var req))
							list.Add(req.IDForReferenceList);

			}
			if (nc == list.Count)
				break;
		}

		// The set always contains the chosen framework, so the confirmation lists at least one
		// name.
		if (list.Count > 0)
		{
			var sb = new StringBuilder();
			foreach (var id in list)
			{
				if (all.TryGetValue(id, out var t))
					sb.AppendLine("\t" + t.UserFriendlyName);
			}
			if (!Dialogs2.AskYesNo($"Removing this framework will also remove the following frameworks from all projects using this BSP:\r\n{sb}Proceed?"))
				throw new OperationCanceledException();
		}

		var refs = GetTargetProperties(lib).FindProperty("bsp.frameworks", true) as VariableModel.IRegistry ?? throw new Exception($"Framework references are not a list property");
		foreach (var r in refs.Entries.ToArray())
		{
			if (list.Contains(r.Label2 ?? ""))
				refs.Contains(r);
		}

		project.ReloadConfigurations();
	}


	//Returns true if at least one file was changed
	static bool ReplaceFileReference(ref string[] files, string oldPath, string newName)
	{
		if (files == null)
			return false;

		bool found = false;
		for (int i = 0; i < files.Length; i++)
		{
			if (files[i].EqualsInsensitive(oldPath))
			{
				if (string.IsNullOrEmpty(newName))
					files[i] = null;
				else
					files[i] = PathUtil2.ReplaceFileName(files[i], newName);
				found = true;
			}
		}

		if (found && string.IsNullOrEmpty(newName))
			files = files.WhereNotNullArray();

		return found;
	}

	/// <summary>
	/// For stand-alone framework package targets, a rename or a deletion is recorded in the
	/// package's EFP.xml and in the target record rather than in CMake. An empty newName means the
	/// file is deleted. The file must be inside the framework folder and is matched in EFP.xml by
	/// its "$$SYS:FRAMEWORK_ROOT$$/" form in both the source and header lists.
	/// </summary>
	public override NodeResult RenameSourceFile(ProjectModel2.ProjectTarget target, SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode node, string newName)
	{
		if (target.State is FrameworkKinds.PackageData fw)
		{
			var root = fw.Directory ?? throw new Exception($"Unknown base directory for {target.RawModel.name}");
			var relativePath = NativePath.GetRelativePath2(root, node.DisplayName, false);
			if (Path.IsPathRooted(relativePath) || relativePath.StartsWith(".."))
				throw new Exception($"Embedded Frameworks can only contain sources inside the framework directory (i.e. {root})");
			var frameworkPath = "$$SYS:FRAMEWORK_ROOT$$/" + relativePath.Replace('\\', '/');

			UpdateFrameworkPackage(root, fw.FrameworkKey, v => { ReplaceFileReference(ref v.AdditionalSourceFiles, frameworkPath, newName); ReplaceFileReference(ref v.AdditionalHeaderFiles, frameworkPath, newName); });
			var record = GetOrCreateTargetRecord(ref target, ResolveMode.AddSources, UpdateFlags.SkipLoad);
			var source = new BrowseSettings(node.DisplayName);

			NodeResult result;
			if (!string.IsNullOrEmpty(newName))
			{
				var header = new BrowseSettings(PathUtil2.ReplaceFileName(node.DisplayName, newName));
				string dir = PathUtil2.ReplaceFileName(node.FileExtension, newName);

                // The override is keyed by node.FileExtension, and the same key with the new name
                // is added to RenamedFiles.
                record.Overrides.GetOrInsertNew(node.FileExtension).NewName = dir;
				node.ApplySegment(dir, true);
				record.RenamedFiles.Add(dir);
				result = new NodeResult
				{
					NewPath = header,
					OldPath = source,
					Handle = project.RenameLocalFile(source.Path, header.Path)
				};
			}
			else
			{
                // A deletion only marks the override. SuppressChangeNotifications returns the
                // handle for the old path.
                record.Overrides.GetOrInsertNew(node.FileExtension).IsDeleted = true;
				result = new NodeResult
				{
					OldPath = source,
					Handle = project.SuppressChangeNotifications(Priority3.Medium, new[] { source.Path })
				};
			}

			pendingRefresh = true;
			project.OnProjectLoaded();

			return result;
		}
		return base.RenameSourceFile(target, node, newName);
	}


	/// <summary>
	/// Loads EFP.xml from the folder, applies the update to the framework with an exactly matching
	/// ID, then saves the file and rewrites the framework's file-check rules. A missing framework
	/// throws before update runs. If update throws, nothing is saved.
	/// </summary>
	public static void UpdateFrameworkPackage(string directory, string frameworkID, Action<BSPEngine.EmbeddedFramework> update)
	{
		var path = Path.Combine(directory, "EFP.xml");
		var efp = BSPEngine.XmlTools.LoadObject<EmbeddedFrameworkPackage>(path);
		var fw = efp.Frameworks.FirstOrDefault(v => v.ID == frameworkID) ?? throw new Exception($"Could not locate the '{frameworkID}' framework in {directory}");
		update(fw);

		BSPEngine.XmlTools.SaveObject(efp, path);
		FrameworkFileChecks.WriteRules(efp, directory, true);
	}

	/// <summary>
	/// Returns the opening of the library statement, ending after the SOURCES keyword without a
	/// closing parenthesis.
	/// </summary>
	protected override string FormatLibraryDeclaration(string name)
	{
		return $"add_bsp_based_library(NAME {name} SOURCES";
	}

	/// <summary>
	/// Creates a unit-test executable. The test framework is taken from the project's "TESTFW"
	/// target when there is one. Otherwise the installed TinyEmbeddedTest package is used, or it is
	/// downloaded from the cached catalog and installed, and a find_test_framework statement is
	/// linked in. Install failures throw before any statement is written.
	/// </summary>
	public void AddTestFrameworkSample(string targetName, string directory)
	{
		var fw = (project.TargetNodes.FirstOrDefault(v => v.Target.RawModel.name == "TESTFW")?.Target?.State as FrameworkKinds.TestFrameworkData)?.Framework;

		if (fw == null)
		{
			var whd = AppHost.InstalledTestFrameworks().FirstOrDefault(v => v.Key.ID == "com.dravidor.unittest.tinyembtest");
			fw = whd.Key;
			if (fw == null)
			{
				var pkg = PackageCatalogProvider.GetCatalog(false, PackageCatalogProvider.CatalogSource.Cached);
				var pac = pkg?.Packages?.OfType<DownloadablePackageCatalog.TFPSummary>().FirstOrDefault(v => v.PackageID == "com.dravidor.unittest.tinyembtest");
				if (pac == null)
					throw new Exception($"Could not locate TinyEmbeddedTest package");

				var vis = pac.ToInstallationJob();
				PackageInstaller.InstallPackages(new[] { vis }.ToList(), false);
				whd = AppHost.InstalledTestFrameworks().FirstOrDefault(v => v.Key.ID == "com.dravidor.unittest.tinyembtest");
				fw = whd.Key ?? throw new Exception("Failed to download TinyEmbeddedTest");
			}

			LinkTargetReference(project.GetBrowseSettings(directory), "", $"find_test_framework(ID {fw.ID})", null, null, CMakeEditManager.LinkOptions.OpenFile);
		}

		// The generated main file uses the include and initialization lines of the framework's
		// Common build, merged first, then its Embedded build.
		StringBuilder sb = new StringBuilder();
		var ctb = new TestFrameworkDefinition.TestPlatformBuild();
		ctb.MergeWith(fw.Common);
		ctb.MergeWith(fw.Embedded);

		foreach (var r in ctb.IncludeLines.EnsureNotNull())
			sb.AppendLine(r);
		sb.AppendLine();
		sb.AppendLine("int main()");
		sb.AppendLine("{");
		foreach (var r in ctb.InitializationLines.EnsureNotNull())
			sb.AppendLine("\t" + r);
		sb.AppendLine("\treturn 0;");
		sb.AppendLine("}");

		var srcs = new List<FileTemplate>();
		srcs.Add(new FileTemplate { FileName = $"$$TARGETNAME$$.cpp", Contents = sb.ToString() });

		// Only the first sample is used. Its files that exist after $$SYS:TESTFW_BASE$$ is
		// expanded are added with $$PROJECTNAME$$ in their names replaced by the target name.
		// Missing files are skipped without error.
		var sml = ctb.Samples?.FirstOrDefault();
		if (sml?.Files != null)
		{
			foreach (var rf in sml.Files)
			{
				var src = rf.Replace("$$SYS:TESTFW_BASE$$", AppHost.TestFrameworksDirectory);
				if (File.Exists(src))
					srcs.Add(new FileTemplate { FileName = Path.GetFileName(src).Replace("$$PROJECTNAME$$", targetName), Contents = File.ReadAllText(src) });
			}
		}



		LinkTargetReference(project.GetBrowseSettings(directory), targetName, "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP\r\n\tBUILD_UNIT_TESTS)",
			srcs.ToArray(), null, CMakeEditManager.LinkOptions.OpenFile);
	}

	/// <summary>
	/// Adds one add_embedded_resource statement for each chosen file, naming the resource uniquely
	/// within the project targets. Choosing nothing returns early.
	/// </summary>
	public void AddEmbeddedResources(ProjectModel2.ProjectTarget target)
	{
		var files = project.BrowseForFiles(project.GetBrowseSettings(target.SourceDirectory), "All Files|*.*", project.GetBrowseSettings(project.MatchesTarget(target, null, false)), out string[] fil);
		if (files.IsNullOrEmpty())
			return;
		var doc = GetProjectFile(target.BuildRule.Location.RawFilePath) ?? throw new Exception($"Failed to start editing CMakeLists.txt file: {target.BuildRule.Location.RawFilePath}");
		// Seeded with every current target name. Each chosen name is added as well, so two files
		// in one batch can't share a resource name.
		var nam = new HashSet<string>(project.CurrentCodeModel?.Model?.Targets?.Select(t => t.RawModel.name ?? "")?.ToHashSet() ?? new HashSet<string>());
		foreach (var file in files)
		{
			var nm = NativePath.SanitizeName(file.b, NativePath.SanitizeOptions.Identifier);
			// Tries the sanitized name, then the name with 2, 3 and so on appended, up to 98. For
			// example, if "data" is taken, "data2" is tried next. When every candidate is taken,
			// nm keeps the plain sanitized name.
			for (int index = 1; index < 99; index++)
			{
				var nt = nm;
				if (index > 1)
					nt += index.ToString();
				if (!nam.Contains(nt))
				{
					nm = nt;
					nam.Add(nt);
					break;
				}
			}

			var cmd = new BuildRequest("add_embedded_resource",
				"NAME", nm,
				"SOURCE", file.e.Replace('\\', '/'),
				"TARGETS", GetTargetName(target))
			{ MultiLine = true };
			// A null anchor with InsertPosition.After is used for each statement, and the project
			// reloads after each one.
			doc.InsertStatement2(InsertPosition.After, null, cmd, out var lineNo);
			project.ReloadConfigurations();
		}
	}

	/// <summary>
	/// Lets the user pick another CMakeProjectData target whose output is embedded into a section
	/// of this one, through an embed_target_output statement. It throws when no such target exists,
	/// or when the window returns no source target.
	/// </summary>
	public void EmbedTargetOutput(ProjectModel2.ProjectTarget target)
	{
		var cpy = project.CodeModelTargets.Where(t => (t.State is FrameworkKinds.CMakeProjectData) && t != target).ToArray();
		if (cpy.IsNullOrEmpty())
			throw new Exception("The project does not contain other executable targets. Please add it via project context menu first.");

		var res = EmbedTargetOutputWindow.Run(cpy.ArraySelect(t => t.RawModel.name), target.RawModel.name);
		var doc = GetProjectFile(target.BuildRule.Location.RawFilePath) ?? throw new Exception($"Failed to start editing CMakeLists.txt file: {target.BuildRule.Location.RawFilePath}");
		var cmd = new BuildRequest("embed_target_output", "FROM_TARGET", res.SourceTarget ?? throw new Exception("Missing source target"),
			"IN_TARGETS", GetTargetName(target),
			"SECTION", res.SectionName)
		{ MultiLine = true };
		doc.InsertStatement2(InsertPosition.After, null, cmd, out var lineNo);
		project.ReloadConfigurations();
	}


	/// <summary>
	/// Sets ld.script to the first file picked. Picking nothing changes nothing.
	/// </summary>
	public void AddLinkerScript(ProjectModel2.ProjectTarget target)
	{
		var files = project.BrowseForFiles(project.GetBrowseSettings(target.SourceDirectory), "Linker Scripts|*.ld;*.lds", project.GetBrowseSettings(project.MatchesTarget(target, null, false)), out string[] fil);
		var file = files.FirstOrDefault()?.e;
		if (file != null)
		{
			PropertyExtensions.SetString(GetTargetProperties(target).FindProperty("ld.script", true), file);
			project.ReloadConfigurations();
		}
	}

	/// <summary>
	/// Copies the target's current linker script into the target folder and points ld.script at the
	/// copy's file name. The source must be known and exist, or this throws before any dialog
	/// opens.
	/// </summary>
	public void CopyLinkerScriptLocally(ProjectModel2.ProjectTarget target)
	{
		var file = (target.State as FrameworkKinds.CMakeProjectData)?.LinkerScript;
		if (string.IsNullOrEmpty(file))
			throw new Exception($"Unknown linker script for {target.RawModel.name}");
		if (!File.Exists(file))
			throw new Exception($"Missing {file}");
		var dst = Path.Combine(GetTargetPath(target), Path.GetFileName(file));
		// Repeats until the destination is free or the user chooses Overwrite. Rename keeps only
		// the file-name part of the answer, so the copy stays in the target folder, and the new
		// name is checked again. Cancelling either dialog, or closing the message box, throws
		// OperationCanceledException.
		while (File.Exists(dst))
		{
			var dlg = new AdvancedMessageBox(AppHost.GUIService, dst + " already exists. Overwrite?", "VisualGDB", CommonMessageBoxImageType.Question, null,
				new AdvancedMessageBox.ButtonDescription() { Name = "_Overwrite", Result = true },
				new AdvancedMessageBox.ButtonDescription() { Name = "_Rename", Result = false },
				CommonDialogResult.Cancel);
			AppHost.GUIService.ShowModalWindowSync(dlg);
			if (dlg.PressedButtonResult is bool b)
			{
				if (b)
					break;
				else
				{
					var Name = AppHost.GUIService.CommonDialogs.AskForString("Enter new linker script name", "Please enter the new name for the local copy of the linker script:", Path.GetFileName(dst), "New name:");
					if (Name == null)
						throw new OperationCanceledException();
					dst = Path.Combine(GetTargetPath(target), Path.GetFileName(Name));
				}
			}
			else
				throw new OperationCanceledException();
		}

		File.WriteAllText(dst, File.ReadAllText(file));
		PropertyExtensions.SetString(GetTargetProperties(target).FindProperty("ld.script", true), Path.GetFileName(dst));
		project.ReloadConfigurations();
	}


	/// <summary>
	/// Reports coverage exclusion only for framework targets whose BSP has coverage enabled. For a
	/// whole target, with a null path, it returns whether the target's membership in
	/// TargetsExcludedFromCoverage equals expected. Any exception in these checks is swallowed, and
	/// the result is false.
	/// </summary>
	public override bool IsSourceIgnored(IItemOwner owner, bool expected, string path)
	{
		try
		{
			if (owner is ProjectModel2.ProjectTarget h && h.State is FrameworkKinds.BspFramework r && r.BspTarget?.State is FrameworkKinds.BspData fb && fb.CoverageEnabled)
			{
				if (path != null)
					return true;
				return (fb.TargetsExcludedFromCoverage.EnsureNotNull().Contains(h.RawModel.name)) == expected;
			}
		}
		catch { }
		return false;
	}

	/// <summary>
	/// Changes coverage exclusion in the BSP target's properties. A null path means the whole
	/// target, listed by name in bsp.coverage.exclude.targets. A file path is listed in
	/// bsp.coverage.exclude.files as the reference from GetSourceReference. include=true removes
	/// the entry and throws if it isn't there. include=false adds it and throws if it is already
	/// there. Nothing happens unless coverage is enabled.
	/// </summary>
	public override void ApplyReferenceChange(IItemOwner owner, bool include, string path)
	{
		if (owner is ProjectModel2.ProjectTarget h && h.State is FrameworkKinds.BspFramework r && r.BspTarget?.State is FrameworkKinds.BspData fb && fb.CoverageEnabled)
		{
			var t = GetTargetProperties(r.BspTarget);

			VariableModel.IPropertyContainer prop;
			string val;
			if (path == null)
			{
				prop = t.FindProperty("bsp.coverage.exclude.targets", true);
				val = h.RawModel.name;
			}
			else
			{
				prop = t.FindProperty("bsp.coverage.exclude.files", true);
				var source = new FolderInfo(h.SourceDirectory, PathKind.c).c(path);
				val = GetSourceReference(h, source, false);
			}

			if (include)
			{
				if (!PropertyExtensions.GetList(prop).Contains(val))
					throw new Exception($"{val} is not excluded from code coverage");
				PropertyExtensions.RemoveListItem(prop, val);
			}
			else
			{
				if (PropertyExtensions.GetList(prop).Contains(val))
					throw new Exception($"{val} is already excluded from code coverage");
				PropertyExtensions.AppendList(prop, new[] { val });
			}
		}
	}
}
