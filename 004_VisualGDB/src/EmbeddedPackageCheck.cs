/*
 * Checks, when a project loads, whether the embedded packages it depends on are present: its board
 * support package (BSP), its debug method, the frameworks it references and its test framework.
 * Resolve reads the project's embedded profile and looks each dependency up among installed
 * packages. When one is absent, it searches the downloadable package catalog and binds a repair
 * prompt to the context for each problem found. The nested prompt classes keep what a fix needs
 * and carry it out later in ApplyResolution, by installing a package, switching the BSP version or
 * writing CMake rules through a supplied action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.ProjectLoadChecks;
using BSPEngine;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Subsystems.Debugging;
using Dravidor.GUI.Portable.Dialogs;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using PackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageCatalog;

internal class EmbeddedPackageCheck : IResolver2 {
	public CheckOutcome Resolve(IDataSourceContext context) {
		// Turning this setting off disables the whole check, which reports Skipped rather than
		// Done.
		if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckEmbeddedPackages)
			return CheckOutcome.Skipped;

		var p = context.Project;
		// A null project, or one without a BspContext subsystem, has no embedded profile to check,
		// so it counts as finished.
		var e = p?.GetSubsystem<BspContext>(false);
		if (e == null)
			return CheckOutcome.Done;

		// Set only when the BSP cannot be found locally or in the catalog and no toolchain is
		// loaded; it turns the final outcome into Incomplete.
		bool missing = false;
		var bd = e.Profile;
		// One catalog instance serves every lookup below, including the one inside ResolveBSP.
		var packageCatalog = new PackageCatalog();
		// Stays null for in-place BSPs, so no referenced framework is treated as BSP-provided in
		// the framework pass.
		IList<BSPEngine.EmbeddedFramework> requiredFrameworks = null;

		// In-place BSPs are not compared against installed or downloadable BSP versions at all.
		if (!IsInPlaceBsp(bd)) {
			var ib = ResolveBSP(p.Toolchain?.ToolchainBinding, bd, packageCatalog, p.ProjectDirectory);
			if (ib.package?.PackageVersion == bd.BspVersion) {
				// Build rules are checked only for a project built with CMake, and only for a BSP whose version
				// matched exactly.
				if ((p.Configuration.Build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings) && ib.directory != null && !BspFileProcessor.f(ib.directory, null))
					context.Bind(new FolderPathRef { folderPath = ib.directory }, MessageKind.RepairAction, new MissingCMakeRulesPrompt<BoardSupportPackage>(ib.package, ib.directory, ib.package.PackageDescription, BspFileProcessor.UpdateBspFiles), MessageOptions.AutoRepairable);
			} else if(ib.package == null && ib.downloadSummary == null && p.Toolchain == null) {
				// With nothing installed, nothing downloadable and no toolchain, no prompt could
				// offer a remedy, so the check only flags itself as incomplete.
				missing = true;
			} else {
				// Covers both a BSP that is absent and one installed only at another version. The
				// prompt keeps the whole lookup result so it can offer download, the found version
				// or manual location.
				context.Bind(new BspRef { bspId = bd.BspID, bspVersion = bd.BspVersion },  MessageKind.RepairAction, new MissingBspPrompt(ib, bd), MessageOptions.Default);
			}
			// Frameworks that ship with the resolved BSP; the framework pass below never reports
			// these as missing.
			requiredFrameworks = ib.package?.Frameworks;
		}

		var debugSettingsBase = p.Configuration.Debug;
		var debugSettings = debugSettingsBase as EmbeddedDebugSubsystemSettings;
		// Only a debug method with a set ID that the local framework catalog does not know leads
		// to a catalog search.
		if (debugSettings != null && debugSettings.DebugMethod.ID != null && !AppHost.FrameworkCatalog.HasDebugMethod(debugSettings.DebugMethod.ID)) {
			// Picks a debug package that is not marked as an old version and lists a method with
			// the same ID.
			var edp = packageCatalog.FindMatching(delegate(DownloadablePackageCatalog.EDPSummary pkg) { return !pkg.IsOldVersion && pkg.Methods.FirstOrDefault(delegate(DebugMethodSummary m) { return m.ID == debugSettings.DebugMethod.ID; }) != null; }, true);
			if (edp != null)
				context.Bind(new DebugMethodRef { debugMethodId = debugSettings.DebugMethod.ID }, MessageKind.RepairAction, new MissingPackagePrompt(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.Debug, edp), MessageOptions.AutoRepairable);
		}

		if (!bd.ReferencedFrameworks.IsNullOrEmpty()) {
			// Maps each framework ID to the installed package providing it; if two packages
			// declare the same ID, the later one in enumeration order wins.
			Dictionary<string, BSPEngine.EmbeddedFrameworkPackage> localPackages = new Dictionary<string, BSPEngine.EmbeddedFrameworkPackage>();
			foreach (var lp in AppHost.FrameworkCatalog.EmbeddedFrameworkPackages) {
				foreach (var f in lp.Frameworks.EnsureNotNull()) {
					if (f.ID != null)
						localPackages[f.ID] = lp;
				}
			}
			// BSP frameworks are keyed by ClassID when present, otherwise by ID. For example, a
			// framework with ClassID "x" and ID "y" excludes only "x".
			var brokenFrameworkIDs = requiredFrameworks.EnsureNotNull().Select (f => f.ClassID ?? f.ID).WhereNotNull().ToHashSet(null);
			// A set, so a catalog package that provides several missing frameworks produces one
			// prompt, not one per framework.
			HashSet<VisualGDB.Backend.Packages.DownloadablePackageCatalog.EFPSummary>	 brokenFrameworks = new HashSet<VisualGDB.Backend.Packages.DownloadablePackageCatalog.EFPSummary>();
			foreach (var f in bd.ReferencedFrameworks.EnsureNotNull()) {
				BSPEngine.EmbeddedFrameworkPackage localPackage;
				// TryGetValue leaves localPackage null on a miss, so the else branch below runs
				// only for installed frameworks. Frameworks that are neither installed nor
				// BSP-provided are looked up for download.
				if (!localPackages.TryGetValue(f, out localPackage) && !brokenFrameworkIDs.Contains(f)) {
					var epackage = packageCatalog.FindMatching(delegate(DownloadablePackageCatalog.EFPSummary pkg) { return pkg.Frameworks?.FirstOrDefault(delegate(BSPEngine.EmbeddedFramework ef) { return ef.ID == f; } ) != null; }, true);
					if (epackage != null)
						brokenFrameworks.Add(epackage);
				} else if (localPackage != null) {
					var localDir = Path.Combine(AppHost.FrameworkCatalog.Directories.EFPBase, localPackage.DirectoryName);
					// Installed frameworks are checked for CMake rules only when the project
					// builds with CMake.
					if ((p.Configuration.Build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings) && !FrameworkFileChecks.f(localDir))
						context.Bind(new FolderPathRef { folderPath = localDir }, MessageKind.RepairAction, new MissingCMakeRulesPrompt<EmbeddedFrameworkPackage>(localPackage, localDir, localPackage.PackageDescription, FrameworkFileChecks.WriteRules), MessageOptions.AutoRepairable);
				}
			}

			// Prompts are bound only after the loop, once the set has removed duplicate packages.
			foreach(var sp in brokenFrameworks)
				context.Bind(new EmbeddedFrameworkPackageRef { packageId = sp.PackageID }, MessageKind.RepairAction, new MissingPackagePrompt(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.Package, sp), MessageOptions.AutoRepairable);
		}

		if (bd.TestFrameworkID != null) {
			string testFrameworkDir;
			// The directory is returned through the out parameter and is used only when a
			// definition is found.
			var testFramework = AppHost.FindTestFramework(bd.TestFrameworkID, out testFrameworkDir);
			if (testFramework != null) {
				if ((p.Configuration.Build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings) && !FrameworkFileChecks.f(testFrameworkDir))
					context.Bind(new FolderPathRef { folderPath = testFrameworkDir }, MessageKind.RepairAction, new MissingCMakeRulesPrompt<VisualGDB.TestEngine.TestFrameworkDefinition>(testFramework, testFrameworkDir, testFramework.Name, FrameworkFileChecks.a), MessageOptions.AutoRepairable);
			} else {
				string testID = bd.TestFrameworkID;
				// The ID is copied to a local for the lambda, and the catalog is matched on
				// package ID equal to the test framework ID.
				var tfpSummary = packageCatalog.FindMatching<DownloadablePackageCatalog.TFPSummary>((summary) => summary.PackageID == testID, true);
				if (tfpSummary != null) {
					context.Bind(new TestFrameworkPackageRef { packageId = tfpSummary.PackageID }, MessageKind.RepairAction, new MissingPackagePrompt(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.Package, tfpSummary), MessageOptions.AutoRepairable);
				}
			}
		}

		// Prompts bound above do not affect the outcome; only an unresolvable BSP makes it
		// Incomplete.
		return missing ? CheckOutcome.Incomplete : CheckOutcome.Done;
	}
	/// <summary>
	/// True when any of three conditions holds: the reserved in-place ID, a relative BSP path, or
	/// an external translator.
	/// </summary>
	private bool IsInPlaceBsp(VisualGDB.Backend.Subsystems.Project.EmbeddedProfile ep) {
		if (ep.BspID == "com.visualgdb.bsp.in-place" || !string.IsNullOrEmpty(ep.RelativeBSPPath))
			return true;

		if (ep.ExternalBSPTranslator != null)
			return true;

		return false;
	}

	/// <summary>
	/// Tries the relative path first, then the toolchain's BSPs, then extended BSPs. Each lookup
	/// wants the exact version first and then accepts any version. The download summary is looked
	/// up independently and only for the exact version.
	/// </summary>
	private BspLoadResult ResolveBSP(LoadedToolchain toolchain, VisualGDB.Backend.Subsystems.Project.EmbeddedProfile ep, DownloadablePackageCatalog.PackageCatalog catalog, string baseDir) {
		var result = default(BspLoadResult);
		if (!string.IsNullOrEmpty(ep.RelativeBSPPath)) {
			result.directory = Path.Combine(baseDir, ep.RelativeBSPPath);
			result.package = LoadedBSP.LoadBSPObject(result.directory);
		} else if (toolchain != null) {
			// The version-less fallback lets the prompt offer "Use version X" when only another
			// version is installed.
			var loadedBsp = AppHost.FrameworkCatalog.FindBsp(toolchain, ep.BspID, ep.BspVersion) ?? AppHost.FrameworkCatalog.FindBsp(toolchain, ep.BspID, null);
			result.package = loadedBsp?.BSP;
			result.directory = loadedBsp?.Directory;
		} else {
			var summary = AppHost.FrameworkCatalog.FindExtendedBsp(ep.BspID, ep.BspVersion) ?? AppHost.FrameworkCatalog.FindExtendedBsp(ep.BspID, null);
			if (summary != null) {
				result.package = LoadedBSP.LoadBSPObject(summary.Directory);
				result.directory = summary.Directory;
			}
		}
		result.downloadSummary = catalog.FindVersion<DownloadablePackageCatalog.BSPSummary>(ep.BspID, ep.BspVersion);
		return result;
	}

	/// <summary>
	/// Any field may be null: package and directory when nothing is found locally, downloadSummary
	/// when the catalog has no exact version.
	/// </summary>
	struct BspLoadResult {
		public BSPEngine.BoardSupportPackage package;
		public VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary downloadSummary;
		public string directory;
	}

	/// <summary>
	/// Repair prompt for a BSP that is absent or present only at another version; Repair asks how
	/// to resolve it and ApplyResolution acts on the answer.
	/// </summary>
	class MissingBspPrompt : RepairPromptBase {
		private readonly BspLoadResult bspInfo;
		private readonly VisualGDB.Backend.Subsystems.Project.EmbeddedProfile ep;
		private readonly VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt alt;

		public MissingBspPrompt(BspLoadResult bspInfo, VisualGDB.Backend.Subsystems.Project.EmbeddedProfile ep) {
			this.bspInfo = bspInfo;
			this.ep = ep;
			string msg;
			// A null package means no version at all was found; otherwise some other version is
			// installed.
			if (bspInfo.package == null)
				msg = "The '" + ep.BspID +"' BSP referenced by the project is not installed.";
			else
				msg = "The '" + ep.BspID + "' BSP referenced by the project does not have the '" + ep.BspVersion + "' version installed.";

			alt = new ProjectRepairPrompt.ModalAction(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.Chip, msg, Repair, "Resolve...");
		}
		/// <summary>
		/// Each button's Result object names the choice. The chosen object is mapped to a
		/// MissingBspChoice, or to null on Cancel.
		/// </summary>
		private object Repair(ProjectRepairPrompt.ModalActionContext context) {
			var buttons = new List<AdvancedMessageBox.ButtonDescription>();
			string msg = "Could not locate BSP with ID = " + ep.BspID + " and version = " + ep.BspVersion;
			VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary downloadTarget = bspInfo.downloadSummary;
			if (bspInfo.downloadSummary != null)
				buttons.Add(new AdvancedMessageBox.ButtonDescription { Name = "Download BSP", Result = bspInfo.downloadSummary });
			if (bspInfo.package != null) {
				buttons.Add(new AdvancedMessageBox.ButtonDescription { Name = "Use version " + bspInfo.package.PackageVersion, Result = bspInfo.package });
				msg += "\r\nFound BSP with version " + bspInfo.package.PackageVersion + " in " + bspInfo.directory + ".";
			}
			// The manual "Locate BSP" option is offered only when this edition check passes.
			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false)) {
				buttons.Add(new AdvancedMessageBox.ButtonDescription { Name = "Locate BSP", Result = new LocateBspChoice() });
			}
			buttons.Add(new AdvancedMessageBox.ButtonDescription { Name = "Cancel", Result = null });
			object result;
			// In this mode no dialog is shown. The available download is chosen, and this path
			// throws only when there is none.
			if (!AppHost.ActionRunner.IsInteractive)
				result = downloadTarget ?? throw new System.Exception("Failed to download " + ep.BspID + " " + ep.BspVersion);
			else {
				// The warning lists the requested ID and version, plus the found version and its
				// directory when one exists.
				var amb = new AdvancedMessageBox(AppHost.GUIService, msg, "VisualGDB", CommonMessageBoxImageType.Warning, null, buttons.ToArray());
				AppHost.ShowDialog(amb);
				result = amb.PressedButtonResult;
			}

			// If the file dialog is cancelled, result stays a LocateBspChoice and the method falls
			// through to return null.
			if (result is LocateBspChoice) {
				var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Locate BSP", Filter = "BSP.XML|BSP.XML" };
				if (dlg.ShowDialog().GetValueOrDefault()) {
					var bsp = BSPEngine.XmlTools.LoadObject<BSPEngine.BoardSupportPackage>(dlg.FileName);
					// A chosen BSP.XML whose package ID differs from the profile's BSP ID is
					// rejected rather than linked.
					if (bsp.PackageID != ep.BspID)
						throw new System.Exception("Mismatching BSP ID");
					var newDir = Path.GetDirectoryName(dlg.FileName);
					// Records the chosen directory as the text of a .bsplink file at the install
					// path computed from the BSP's target, ID and version.
					var linkPath = AppHost.FrameworkCatalog.ComputeInstallPath(bsp.GNUTargetID, bsp.PackageID, bsp.PackageVersion, false) + ".bsplink";
					Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
					File.WriteAllText(linkPath, newDir);
					BspFileProcessor.UpdateBspFiles(bsp, newDir, false);
					result = bsp;
					// Raised after the link file and BSP files are written, so listeners see the
					// new BSP.
					AppHost.RaisePackageCatalogChanged();
				}
			}
			// Only a download summary or a BSP object becomes a choice; any other result yields
			// null.
			if (result is VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary)
				return new MissingBspChoice { downloadSummary = result as VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary };
			else if (result is BSPEngine.BoardSupportPackage)
				return new MissingBspChoice { foundPackage = result as BSPEngine.BoardSupportPackage };
			return null;
		}

		public string Title => "Missing Board Support Package";
		class LocateBspChoice {
		}
		public VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt => alt;
		/// <summary>
		/// Holds one of two remedies: downloadSummary to install, or foundPackage to switch to.
		/// </summary>
		class MissingBspChoice {
			public VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary downloadSummary;
			/// <summary>
			/// Guards against installing twice if ApplyResolution runs again with the same choice
			/// object.
			/// </summary>
			public bool downloadRequested;
			public BoardSupportPackage foundPackage;
			public override string ToString() {
				if (foundPackage != null)
					return "found";
				return "download pending";
			}
		}
		/// <summary>
		/// Re-reads the BspContext from the repair context's project and does nothing if it is
		/// gone.
		/// </summary>
		public void ApplyResolution(RepairContext prc, object res) {
			var bd = prc.Project;
			var ep = bd?.GetSubsystem<BspContext>(false);
			if (ep == null)
				return;
			if (res is MissingBspChoice resBsp) {
				if (resBsp.downloadSummary != null) {
					if (!resBsp.downloadRequested) {
						resBsp.downloadRequested = true;
						prc.InstallPackage(resBsp.downloadSummary);
					}
					// A download completes the prompt and asks for a project reload, even when the
					// install was already requested.
					prc.SetResult(PromptResult.Completed | PromptResult.ReloadProject);
				} else if (resBsp.foundPackage != null) {
					var bsp = resBsp.foundPackage;
					// Forces a settings reset when the found BSP's first compatible version is
					// above the project's version. For example, FirstCompatibleVersion "2.0"
					// against a project at "1.5" compares above zero.
					bool forceReset = bsp.FirstCompatibleVersion != null && this.ep.BspVersion != null && VersionComparer.Compare(bsp.FirstCompatibleVersion, this.ep.BspVersion, false) > 0;
					// A Keil-synthesized toolchain always forces the reset, whatever the versions.
					if (BspManager.IsKeilSynthesized(bd.Toolchain))
						forceReset = true;
					ep.UpdateBspVersion(bsp, prc.Source, true);
					if (forceReset)
						prc.SetResult(PromptResult.SettingsChanged);
					// CMake projects are also reloaded after the version switch.
					if (bd.Configuration.Build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)
						prc.SetResult(PromptResult.ReloadProject);
				}
			}
		}
		public override string ToString() {
			return "Missing '" + ep.BspID + "' BSP";
		}

	}
	/// <summary>
	/// Offers to install one catalog package; its title depends on the kind of summary it wraps.
	/// </summary>
	public class MissingPackagePrompt : RepairPromptBase {
		private readonly VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageSummary description;
		private readonly VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt alt;

		public MissingPackagePrompt(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon icon, VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageSummary pkg) {
			this.description = pkg;
			this.alt = new VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt.Alternative(icon,  "The '" + pkg.PackageDescription + "' package referenced by the project is not installed, but can be downloaded.", "Install", "Ignore");
		}
		public string Title {
			get {
				if (description is VisualGDB.Backend.Packages.DownloadablePackageCatalog.EDPSummary)
					return "Missing Debug Method";
				else if (description is VisualGDB.Backend.Packages.DownloadablePackageCatalog.EFPSummary)
					return "Missing Embedded Framework";
				else if (description is VisualGDB.Backend.Packages.DownloadablePackageCatalog.TFPSummary)
					return "Missing Test Framework";
				else
					return "Missing Package";
			}
		}

		public VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt => this.alt;
		public void ApplyResolution(RepairContext prc, object res) {
			// Only an explicit "No" skips the install; any other result, including null, installs
			// the package.
			if (res is YesNoOption d && !d.Value)
				return;
			prc.InstallPackage(description);
		}
	}

	/// <summary>
	/// Offers to generate missing CMake rules for a BSP, framework or test framework, using the
	/// writer passed in as copyAction.
	/// </summary>
	public class MissingCMakeRulesPrompt<_Package>: RepairPromptBase {
		string path;
		_Package package;
		private Action<_Package, string, bool> copyAction;

		public MissingCMakeRulesPrompt(_Package package, string path, string name, Action<_Package, string, bool> copyAction) {
			this.copyAction = copyAction;
			this.path = path;
			this.package = package;
			title = "Missing CMake rules for " + name;
			alt = new ProjectRepairPrompt.Alternative(VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPromptIcon.CMake, "The '" + name + "' package is missing CMake rules file. The file can be generated automatically.", "Generate", "Ignore");
		}
		private readonly string title;
		public string Title => title;

		public VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt => alt;
		private readonly VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt alt;
		public void ApplyResolution(RepairContext prc, object res) {
			if (res is YesNoOption d && !d.Value)
				return;
			copyAction(package, path, true);
			// Completes the prompt and reloads the project so it picks up the generated rules.
			prc.SetResult(PromptResult.Completed | PromptResult.ReloadProject);
		}
	}
	/// <summary>
	/// These small value types are passed as the first argument of each Bind call and carry the ID
	/// or path the bound prompt concerns.
	/// </summary>
	struct TestFrameworkPackageRef {
		public string packageId;
	}
	struct EmbeddedFrameworkPackageRef {
		public string packageId;
	}
	struct FolderPathRef {
		public string folderPath;
	}
	struct DebugMethodRef {
		public string debugMethodId;
	}
	/// <summary>
	/// Carries both the BSP ID and the requested version.
	/// </summary>
	struct BspRef {
		public string bspId;
		public string bspVersion;
	}
}
