/*
 * Hosts a WPF control and its view model for listing SDK checkouts and the tools they require,
 * checking which tools are installed, and installing, deleting or measuring them. Button and key
 * handlers in the control forward to ModelImpl methods and report any exception through
 * PortableGUIService. ModelImpl owns two filterable trees and one background runner. Rescan clears
 * both trees and submits a RescanRequest, whose results RebuildNodes turns into nodes before
 * LoadSDKDetails overlays the selected SDK's requirements onto the tool tree. Disk usage analysis
 * goes through the same runner, writes sizes into the nodes and ends in a summary message box.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using MeldeTia;
using MeldeTia.Tools;
using MeldeTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace VendorSDKManager.GUI
{
	/// <summary>
	/// Interaction logic for VendorToolManagerControl.xaml
	/// </summary>
	public partial class VendorToolManagerControl : UserControl
    {
		/// <summary>
		/// The view model that every handler below calls into; ModelImpl creates this control
		/// itself and passes itself in.
		/// </summary>
		public ModelImpl Model { get; }
		public VendorToolManagerControl(ModelImpl model)
		{
			// Model is assigned before InitializeComponent so that XAML bindings have their source
			// as soon as the markup is loaded.
			Model = model;
			InitializeComponent();
		}

		/// <summary>
		/// Every handler wraps its model call in try/catch and reports the exception against this
		/// control, so a failing operation shows an error instead of escaping the event handler.
		/// </summary>
		private void InstallTools_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                Model.InstallTools();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void OpenDir_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenSelectedToolDirectory();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void DeleteSelectedTools_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only selected items that are tool tree nodes are passed on; other selected
				// objects are dropped by OfType.
				Model.DeleteSelectedTools(treeTools.SelectedItems.OfType<ModelImpl.ToolTreeNodeBase>().ToArray());
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// Pressing Delete in the tool tree takes the same path as the delete button; all other
		/// keys are ignored.
		/// </summary>
		private void treeTools_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if(e.Key == System.Windows.Input.Key.Delete)
			{
				try
				{
					Model.DeleteSelectedTools(treeTools.SelectedItems.OfType<ModelImpl.ToolTreeNodeBase>().ToArray());
				}
				catch (Exception ex)
				{
					PortableGUIService.ReportException(this, ex);
				}
			}
		}

		private void InstallAnotherIDF_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                // A rescan happens only when browsing returns a non-null result, so a dismissed
                // dialog leaves the trees as they are.
                if (Model.ToolMgr.BrowseForOnlineSDK() != null)
                    Model.Rescan();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void DeleteIDF_Click(object sender, RoutedEventArgs e)
		{
			try
            {
                Model.DeleteSelectedIDF(PortableGUIService.LocateOnce(this, false));
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

        private void ResetDependencies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ResetDependencies();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

		private void ImportIDF_Click(object sender, RoutedEventArgs e)
		{
			try
            {
                // Same pattern as the online case: the tree is refreshed only when an import
                // result comes back.
                if (Model.ToolMgr.ImportSDKFromLocalFolder() != null)
                    Model.Rescan();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void BuildTestProject_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.BuildTestProject();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void ConfigureToolLocations_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ConfigureToolLocations(PortableGUIService.LocateOnce(this, false));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void AnalyzeDiskUsage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AnalyzeDiskUsage();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// View model for the control. It holds the SDK and tool trees, the current check result
        /// and the install flag. It also owns a single BackgroundJobRunner that is shared by
        /// rescans and disk analysis.
        /// </summary>
        public class ModelImpl : ObservableBase
        {
			public readonly VendorToolManagerControl Control;

			/// <summary>
			/// Runs both RescanRequest and AnalyzeUsageRequest; both are submitted with
			/// JobStartMode.Replace.
			/// </summary>
			private BackgroundJobRunner _Rescanner;
			public NodeFilterManager<ToolTreeNodeBase> ToolTree { get; } = new NodeFilterManager<ToolTreeNodeBase>(true);
			public NodeFilterManager<SDKTreeNodeBase> SDKTree { get; } = new NodeFilterManager<SDKTreeNodeBase>(true);
			public OverviewInfo Customization { get; }
			public readonly BuildCommand ToolMgr;

            private string _SDKListLabel;
            /// <summary>
            /// With one search location this is its Path; otherwise each location's ToString is
            /// joined with " + ", which gives an empty string when there are none.
            /// </summary>
            public string LocationSummary { get
                {
                    var locations = ToolMgr.ToolSearchLocations;
                    if (locations.Length == 1)
                        return locations[0].Path;
                    return string.Join(" + ", locations.ArraySelect(d => d.ToString()));
                } }

            public ModelImpl(BuildCommand mgr)
			{
				ToolMgr = mgr;
				Customization = mgr.Configuration;
				// The control is built here with this model, so the model and its view are created
				// as a pair.
				Control = new VendorToolManagerControl(this);
				// The error callback hands the exception to the GUI service's dispatcher and
				// reports it from there; the ?. skips reporting when no service can be located
				// from the control.
				_Rescanner = new BackgroundJobRunner(mgr.GUIService, ex =>
				{
					ToolMgr.GUIService.InvokeAsync(
						() =>
						{
							PortableGUIService.LocateOnce(Control, false)?.ReportException(ex);
						}, DispatchPriority.Normal);
				});

				// The handler is hooked up before the first Rescan so that selections made in the
				// rebuilt SDK tree load their details.
				SDKTree.SelectionChanged += SDKTree_SelectionChanged;
                // Captions fall back to an empty string until ReportDiskUsage appends sizes to
                // them.
                SDKListLabel = Customization.SDKListCaption ?? "";
                ToolListLabel = Customization.ToolListCaption ?? "";
                Rescan();
			}

            /// <summary>
            /// Any exception raised while loading details for the newly selected SDK is swallowed
            /// here.
            /// </summary>
            private void SDKTree_SelectionChanged(object sender, SelectionChangedArgs<SDKTreeNodeBase, SelectionInfo> e)
            {
                try
                {
                    LoadSDKDetails(e.CurrentValue as SDKNode);
                }
                catch (Exception)
                {
                }
            }

			private bool _CanInstall;

			public bool CanInstall
			{
				get => _CanInstall; set
				{
					_CanInstall = value;
					OnPropertyChanged(nameof(CanInstall));
				}
			}

			private StatusReport _ToolCheckResult;

			public StatusReport ToolCheckResult
			{
				get => _ToolCheckResult; set
				{
					_ToolCheckResult = value;
					OnPropertyChanged(nameof(ToolCheckResult));
				}
			}

			private bool _PullOptionalPackages;

			public bool PullOptionalPackages
			{
				get => _PullOptionalPackages; set
				{
					_PullOptionalPackages = value;
					OnPropertyChanged(nameof(PullOptionalPackages));
					// Changing the optional-package flag changes what GetItems returns, so the
					// trees are rebuilt right away.
					Rescan();
				}
			}

            /// <summary>
            /// Refreshes the tool tree for one SDK. It first strips the overlay left by the
            /// previous SDK, then applies the new SDK's requirements and finally sorts. A null node
            /// or a node without an SDK leaves only the tools found on disk.
            /// </summary>
            private void LoadSDKDetails(SDKNode node)
            {
                try
                {
                    ToolCheckResult = null;
                    using (ToolTree.SuspendRefresh(false))
                    {
                        // The loop iterates over a copy, because nodes are removed from the
                        // collection inside it.
                        foreach (var tool in ToolTree.Nodes.ToArray())
                        {
                            tool.ResetDetectionResults();
                            // A top-level node with no children left after the reset only held
                            // Missing or upgrade entries from the previous SDK, so it is dropped.
                            if (tool.ChildNodes.Count == 0)
                                ToolTree.Nodes.Remove(tool);
                        }

                        if (node?.SDK != null)
                            ApplyToolResults(node.SDK.GetItems(PullOptionalPackages));

                        // Sorts by Status in descending order, then by name ignoring case. For
                        // example, Missing (3) against Matched (1) gives 1 - 3 = -2, so the
                        // Missing node comes first. Two Matched nodes fall back to comparing
                        // names.
                        ToolTree.Nodes.Sort((x, y) =>
                        x.Status == y.Status ? StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name) : (int)y.Status - (int)x.Status);
                    }
                }
                catch (Exception ex)
                {
					// A failure while loading becomes the visible check result instead of being
					// thrown.
					ToolCheckResult = new StatusReport(ex);
				}
            }

            /// <summary>
            /// Merges one SDK's requirements into the tool tree and then sets ToolCheckResult and
            /// CanInstall from the resulting statuses.
            /// </summary>
            private void ApplyToolResults(BuildToolItem[] results)
            {
                int matchedCount = 0, missingCount = 0, upgradeCount = 0;
                using (ToolTree.SuspendRefresh(false))
                {
                    foreach (var r in results)
                    {
                        // An existing type node is matched by its Key against the requirement's
                        // Identity; otherwise a node rooted at ToolRoot is created, even if
                        // nothing is installed there.
                        var typedNode = ToolTree.Nodes.OfType<ToolTypeNode>().FirstOrDefault(t => t.Key.Equals(r.Identity));
                        if (typedNode == null)
                            ToolTree.Nodes.Add(typedNode = new ToolTypeNode(this, r.Identity, r.ToolRoot));

                        var firstSuitable = r.Installs?.FirstOrDefault();
                        // The installed version is marked Matched. The first candidate in Installs
                        // is then added as Missing when nothing is installed, or as
                        // RecommendedUpgrade when it differs from the installed version. When both
                        // are the same, only the Matched entry is shown.
                        var matchedAfterInstall = PackageHelpers.GetInstalledVersion(r);
                        if (matchedAfterInstall != null)
                            typedNode.DisplayVersion(matchedAfterInstall, ToolStatus.Matched);

						if (firstSuitable != null && firstSuitable != matchedAfterInstall)
                            typedNode.DisplayVersion(firstSuitable, (matchedAfterInstall == null) ? ToolStatus.Missing : ToolStatus.RecommendedUpgrade);
                    }
                }

                // Counts cover every type node in the tree, including those that only came from
                // disk. Those nodes stay at None and so are not counted.
                foreach (ToolTypeNode node in ToolTree.Nodes.OfType<ToolTypeNode>())
                {
                    node.RecomputeStatus();
                    if (node.Status == ToolStatus.Matched)
                        matchedCount++;
                    else if (node.Status == ToolStatus.Missing)
                        missingCount++;
                    else if (node.Status == ToolStatus.RecommendedUpgrade)
                        upgradeCount++;
                }

                StatusReport status;
                // Missing takes priority over upgrades, and upgrades take priority over the
                // all-up-to-date message. For example, 2 missing and 1 upgrade gives a warning
                // about the 2 missing requirements.
                if (missingCount > 0)
                    status = new StatusReport(StatusReportType.Warning, ("Found " + missingCount.Pluralize("missing requirement")), null);
                else if (upgradeCount > 0)
                    status = new StatusReport(StatusReportType.Info, upgradeCount.Pluralize("requirement") + " can be updated", null);
                else
                    status = new StatusReport(StatusReportType.Checkmark, ("All " + matchedCount.Pluralize("requirement")) + " are up-to-date", null);
                // Install is offered whenever something is missing or upgradable.
                CanInstall = (upgradeCount > 0) || (missingCount > 0);
                ToolCheckResult = status;
            }

			/// <summary>
			/// The trees are emptied at once and stay empty until the background rescan completes
			/// and RebuildNodes refills them.
			/// </summary>
			internal void Rescan()
			{
				ToolTree.Nodes.Clear();
				SDKTree.Nodes.Clear();
				_Rescanner.Submit(new RescanRequest(this), BackgroundJobRunner.JobStartMode.Replace);
			}

            public string SDKListLabel
            {
                get { return _SDKListLabel; }
                private set { _SDKListLabel = value; OnPropertyChanged(nameof(SDKListLabel)); }
            }

            private string _ToolListLabel;
            public string ToolListLabel
            {
                get { return _ToolListLabel; }
                private set { _ToolListLabel = value; OnPropertyChanged(nameof(ToolListLabel)); }
            }

            /// <summary>
            /// otherSize is computed only when a total was measured. For example, total 10 GB, SDKs
            /// 6 GB and tools 3 GB leaves 1 GB for other files; with total 0 the other size stays
            /// 0.
            /// </summary>
            public void ReportDiskUsage(long sdkSize, long toolSize, long totalSize)
            {
                long otherSize = 0;
                if (totalSize > 0)
                    otherSize = totalSize - (sdkSize + toolSize);
                SDKListLabel = Customization.SDKListCaption + " (" + KeyValueSplitter.FormatSize(sdkSize, true) + ")";
                ToolListLabel = Customization.ToolListCaption + " (" + KeyValueSplitter.FormatSize(toolSize, true) + ")";
                var service = PortableGUIService.LocateOnce(Control, false);
                string message = "Disk usage: " + KeyValueSplitter.FormatSize(sdkSize, true) +
                    " by SDKs + " + KeyValueSplitter.FormatSize(toolSize, true) + " by tools + " + KeyValueSplitter.FormatSize(otherSize, true) + " by other files.";
                // Free drive space is described only for the first search location.
                if (ToolMgr.ToolSearchLocations.Length > 0)
                    message += "\n" + Cleaner.DescribeDriveSpace(ToolMgr.ToolSearchLocations[0].Path, true);

                service.MessageBoxes.Show(message, CommonMessageBoxImageType.Info);
            }

			/// <summary>
			/// Installs the first candidate of every requirement the selected SDK does not have
			/// installed. Requirements without a candidate or asset are dropped by
			/// WhereNotNullArray. The method throws when no SDK is selected.
			/// </summary>
			public void InstallTools()
			{

                var sdk = (SDKTree.SelectedNode as SDKNode)?.SDK;
                if (sdk == null)
                    throw new Exception("Please select an SDK version first");
                var packages = PackageHelpers.FilterNotInstalled(sdk.GetItems(PullOptionalPackages)).Select(x => x.Installs.FirstOrDefault()?.GetAsset()).WhereNotNullArray();
				var service = PortableGUIService.LocateOnce(Control, false);
				if (packages.Length == 0)
				{
					service.MessageBoxes.Show("All requirements for " + sdk.DisplayName + " have been satisfied", CommonMessageBoxImageType.Info);
					// When nothing needs installing, the method returns before the rescan at the
					// end.
					return;
				}

				var result = CommonOperations.InstallPackagesWithGUI(packages, service);
				// A canceled install shows no message, but the trees are still rescanned below.
				if (!result.IsCanceled)
				{
					var ex = result.Error;
					if(ex != null)
						service.ReportException(ex);
					else
						service.MessageBoxes.Show("Successfully installed " + result.Value.Pluralize("package"), CommonMessageBoxImageType.Info);
				}
				Rescan();
			}

			public void OpenSelectedToolDirectory()
			{
				CommonOperations.OpenDirectory(ToolTree.SelectedNode?.PhysicalDirectory);
			}

			/// <summary>
			/// Collects the on-disk directories of the given nodes and deletes them after a prompt.
			/// A path is skipped when its parent directory is already in the set. For example, with
			/// a type node at /t/foo added first, its version node /t/foo/1.0 is not listed
			/// separately.
			/// </summary>
			public void DeleteSelectedTools(ToolTreeNodeBase[] nodes)
			{
				var paths = new HashSet<string>();
				foreach (var n in nodes)
				{
					string path = n.PhysicalDirectory;
					if (path != null && !paths.Contains(Path.GetDirectoryName(path)))
						paths.Add(path);
				}
				var service = PortableGUIService.LocateOnce(Control, false);
				CommonOperations.DeleteDirectoriesWithPrompt(service, "Deleting tools", paths.ToArray());
				Rescan();
			}

			/// <summary>
			/// Does nothing unless an SDK node is selected. The SDK is detached with a service
			/// located from the control and not with the one passed in.
			/// </summary>
			public void DeleteSelectedIDF(PortableGUIService service)
			{
				if (SDKTree.SelectedNode is SDKNode typedNode)
				{
					typedNode.SDK.Detach(PortableGUIService.LocateOnce(Control, false));
					Rescan();
				}
			}

            /// <summary>
            /// Deletes the install directories of the selected SDK's requirements and reinstalls
            /// the first candidate of every requirement, installed or not. The finally block
            /// rescans on every exit, including a declined prompt and any exception.
            /// </summary>
            public void ResetDependencies()
            {
                try
                {
                    var sdk = (SDKTree.SelectedNode as SDKNode)?.SDK;
                    if (sdk == null)
                        throw new Exception("Please select an SDK version first");
                    var deleteList = new List<string>();
                    var evaluationResult = sdk.GetItems(PullOptionalPackages);
                    foreach(var item in evaluationResult)
                    {
                        var knownLocation = PackageHelpers.GetInstalledVersion(item)?.InstallPath;

                        // Only locations that ToolMgr recognizes as vendor tool directories are
                        // queued for deletion; others are kept.
                        if (ToolMgr.IsDirectlyKnownVendorToolDirectory(knownLocation))
                            deleteList.Add(knownLocation);
                    }

					var packages = evaluationResult.Select(x => x.Installs.FirstOrDefault()?.GetAsset()).WhereNotNullArray();
					var service = PortableGUIService.LocateOnce(Control, false);
                    if (!service.MessageBoxes.Ask("Thie will PERMANENTLY DELETE the following directories and will attempt to re-download them:\n\n" + 
                        string.Join("\n", deleteList.ArraySelect(d => " * " + d)) + "\n\nDo you want to proceed?", CommonMessageBoxImageType.Warning))
                        return;
					// A failed deletion throws here, so the reinstall step is skipped.
					CommonOperations.DeleteDirectoriesWithProgress(service, "Deleting tool directories", deleteList.ToArray()).ThrowIfFailed();
					var result = CommonOperations.InstallPackagesWithGUI(packages, service);
					if (result.IsSuccess)
					{
						service.MessageBoxes.Show("Successfully reinstalled " + result.Value.Pluralize("package"), CommonMessageBoxImageType.Info);
						return;
					}
					// A non-successful install result is turned into an exception by
					// ThrowIfFailed.
					result.ThrowIfFailed();
				}
				finally
                {
                    Rescan();
                }
            }

            /// <summary>
            /// Background rescan job. Run gathers the SDKs, the tools and a status for each SDK.
            /// CompleteFromGUIThread then passes that data to RebuildNodes, so it relies on Run
            /// having filled _SDKs and _Tools first.
            /// </summary>
            private class RescanRequest : IWorkItem, IDisposable
			{
				private ModelImpl _ModelImpl;

				IGuiServiceClient[] _SDKs;
				ListingEntry[] _Tools;
				/// <summary>
				/// Keyed by SDK client; RebuildNodes reads it with GetOrDefault, so an SDK without
				/// an entry gets a null status.
				/// </summary>
				Dictionary<IGuiServiceClient, StatusReport> _ValidationResults = new Dictionary<IGuiServiceClient, StatusReport>();
				public RescanRequest(ModelImpl modelImpl)
				{
					_ModelImpl = modelImpl;
				}
				public bool NeedsGUIThreadCompletion => true;
				public void CompleteFromGUIThread()
				{
					_ModelImpl.RebuildNodes(_SDKs, _Tools, _ValidationResults);

				}

				public void Run(IWorkProcessor ctx)
				{
					_SDKs = _ModelImpl.ToolMgr.GetAllSDKs();
					_Tools = _ModelImpl.ToolMgr.GetAllTools();

					foreach (var s in _SDKs)
					{
						try
						{
							// Validation uses GetItems(false), so optional packages never count
							// toward this status, whatever PullOptionalPackages says.
							var tools = PackageHelpers.FilterNotInstalled(s.GetItems(false));
							if (tools.IsNullOrEmpty())
								_ValidationResults[s] = new StatusReport(StatusReportType.Checkmark, "ready to use", null);
							else
								_ValidationResults[s] = new StatusReport(StatusReportType.Warning, tools.Length.Pluralize("unsatisfied requirement"), null);
						}
						catch (Exception ex)
						{
							// Each SDK is validated in its own try, so one failing SDK records its
							// exception and the loop goes on with the next.
							_ValidationResults[s] = new StatusReport(ex);
						}
					}
				}
				public void Dispose()
				{
				}
			}

			/// <summary>
			/// Replaces both trees from the rescan results. Tools are grouped by Repo under one
			/// type node each, whose directory is the parent of the first tool's Location. The
			/// selected SDK's details are then overlaid.
			/// </summary>
			private void RebuildNodes(IGuiServiceClient[] sdks, ListingEntry[] tools, Dictionary<IGuiServiceClient, StatusReport> validationResults)
			{
				using (SDKTree.SuspendRefresh(false))
				{
					SDKTree.Nodes.Clear();
					foreach (var sdk in sdks)
						SDKTree.Nodes.Add(new SDKNode(this, sdk, validationResults.GetOrDefault(sdk)));
				}

				using (ToolTree.SuspendRefresh(false))
				{
					ToolTree.Nodes.Clear();
					foreach (var group in tools.GroupBy(tool => tool.Repo))
					{
						var group0 = new ToolTypeNode(this, group.Key, Path.GetDirectoryName(group.First().Location));
						ToolTree.Nodes.Add(group0);
						foreach (var tool in group)
							group0.ChildNodes.Add(new ToolVersionNode(this, tool.Version, group0) { FullPath = tool.Location });
					}

					LoadSDKDetails(SDKTree.SelectedNode as SDKNode);
				}
			}

			/// <summary>
			/// Base node for the SDK tree. It keeps a display string and the last measured size for
			/// disk analysis.
			/// </summary>
			public class SDKTreeNodeBase : ContainerTreeNode<SDKTreeNodeBase>, INodeWithDiskUsage
			{
				protected ModelImpl _ModelImpl;

				public string FullPath { get; protected set; }
				public string Version { get; protected set; }

                private string _DiskUsage = "unknown";
                public string DiskUsage { get { return _DiskUsage; } protected set { _DiskUsage = value; OnPropertyChanged(nameof(DiskUsage)); } }
                public long LastKnownSize { get; private set; }

                public StatusReport ValidationStatus { get; protected set; }


				public SDKTreeNodeBase(ModelImpl modelImpl, string name) : base(name)
				{
					_ModelImpl = modelImpl;
				}

                public INodeWithDiskUsage[] GetAnalyzableChildren() => ChildNodes.ToArray();

                /// <summary>
                /// A special message, such as "analyzing", "canceled" or an error text, replaces
                /// the displayed size but leaves LastKnownSize at its previous value.
                /// </summary>
                public void ReportDiskUsage(long sizeInBytes, string specialMessage)
                {
                    if(specialMessage != null)
                    {
                        DiskUsage = specialMessage;
                        return;
                    }
                    DiskUsage = KeyValueSplitter.FormatSize(sizeInBytes, true);
                    LastKnownSize = sizeInBytes;
                }
            }

			public class SDKNode : SDKTreeNodeBase
			{
				public readonly IGuiServiceClient SDK;
				/// <summary>
				/// The name falls back to "(default)" when the client has no Description; FullPath
				/// takes DisplayName, and that value is what disk analysis measures for this node.
				/// </summary>
				public SDKNode(ModelImpl modelImpl, IGuiServiceClient n, StatusReport validationResult) : base(modelImpl, n.Description ?? "(default)")
				{
					SDK = n;
					FullPath = n.DisplayName;
					Version = n.Identifier;
					ValidationStatus = validationResult;
				}
			}

			public class SDKGroupNode : SDKTreeNodeBase
			{
				public SDKGroupNode(ModelImpl modelImpl, string name) : base(modelImpl, name)
				{
				}
			}

			/// <summary>
			/// Base node for the tool tree. It carries the status that drives sorting and the
			/// summary, plus disk usage in the same way as the SDK nodes.
			/// </summary>
			public class ToolTreeNodeBase : ContainerTreeNode<ToolTreeNodeBase>, INodeWithDiskUsage
			{
				protected ModelImpl _ModelImpl;

				public string FullPath { get; set; }

                private ToolStatus _Status;

                public INodeWithDiskUsage[] GetAnalyzableChildren() => ChildNodes.ToArray();
                public long LastKnownSize { get; private set; }

                public ToolStatus Status
                {
                    get => _Status; set
                    {
                        _Status = value;
                        OnPropertyChanged(nameof(Status));
                    }
                }

                private string _DiskUsage = "unknown";
                public string DiskUsage { get { return _DiskUsage; } protected set { _DiskUsage = value; OnPropertyChanged(nameof(DiskUsage)); } }
                public virtual string PhysicalDirectory { get; }

				public ToolTreeNodeBase(ModelImpl modelImpl, string name) : base(name)
				{
					_ModelImpl = modelImpl;
				}

				/// <summary>
				/// Undoes the SDK overlay. Missing and upgrade entries are removed, because
				/// DisplayVersion created them; the other version nodes stay and are reset to None
				/// with no attached version.
				/// </summary>
				public void ResetDetectionResults()
				{
					foreach (var child in ChildNodes.OfType<ToolVersionNode>().ToArray())
					{
						if (child.Status == ToolStatus.Missing || child.Status == ToolStatus.RecommendedUpgrade)
							ChildNodes.Remove(child);
						else
						{
							child.Status = ToolStatus.None;
							child.AttachedVersion = null;
						}
					}
				}

                public void ReportDiskUsage(long sizeInBytes, string specialMessage)
                {
                    if (specialMessage != null)
                    {
                        DiskUsage = specialMessage;
                        return;
                    }
                    DiskUsage = KeyValueSplitter.FormatSize(sizeInBytes, true);
                    LastKnownSize = sizeInBytes;
                }
            }

			public class ToolTypeNode : ToolTreeNodeBase
			{
				public readonly RepoRef Key;
				/// <summary>
				/// The display name is the key's Name, and physicalPath becomes PhysicalDirectory,
				/// the base used by child version nodes.
				/// </summary>
				public ToolTypeNode(ModelImpl modelImpl, RepoRef key, string physicalPath) : base(modelImpl, key.Name)
				{
					Key = key;
					PhysicalDirectory = physicalPath;
				}
				internal void DisplayVersion(IInstallable ver, ToolStatus status)
				{
					// Version nodes are matched by Name against the candidate's Version, so an
					// installed tool found on disk and the same version from a requirement share
					// one node.
					var version = ChildNodes.OfType<ToolVersionNode>().FirstOrDefault(v => v.Name == ver.Version);
					if (version == null)
						ChildNodes.Add(version = new ToolVersionNode(_ModelImpl, ver.Version, this));
					version.AttachedVersion = ver;
					version.Status = status;
				}

				internal void RecomputeStatus()
				{
					// The type node takes the highest child status, or None when there are no
					// children. For example, Matched and Missing children give Missing.
					Status = ChildNodes.OfType<ToolVersionNode>().Select(t => t.Status).DefaultIfEmpty(ToolStatus.None).Max();
				}

				public override string PhysicalDirectory { get; }
			}

			public class ToolVersionNode : ToolTreeNodeBase
			{
				public IInstallable AttachedVersion;
				private readonly ToolTypeNode _Parent;

				public ToolVersionNode(ModelImpl modelImpl, string name, ToolTypeNode parent) : base(modelImpl, name)
				{
					_Parent = parent;
				}
				/// <summary>
				/// The directory is the parent's directory plus the version name, for example
				/// /t/foo with 1.0 gives /t/foo/1.0.
				/// </summary>
				public override string PhysicalDirectory => Path.Combine(_Parent.PhysicalDirectory, Name);
			}

			/// <summary>
			/// The order of the values matters: the sort in LoadSDKDetails and the Max in
			/// RecomputeStatus both treat a higher value as more urgent.
			/// </summary>
			public enum ToolStatus
			{
				None,
				Matched,
				RecommendedUpgrade,
				Missing
			}

            /// <summary>
            /// Background disk-usage job. The constructor snapshots the top-level nodes of both
            /// trees on the calling thread, Run measures them, and CompleteFromGUIThread adds up
            /// their sizes.
            /// </summary>
            private class AnalyzeUsageRequest : IWorkItem, IDisposable
            {
                private ModelImpl _ModelImpl;
                AnalyzableNode[] _Nodes;
                SearchLocation[] _BaseDirectories;
                /// <summary>
                /// Stays as a partial sum when measuring the base directories throws, because that
                /// exception is swallowed in Run.
                /// </summary>
                private long _TotalBaseDirectoriesSize = 0;

                public AnalyzeUsageRequest(ModelImpl modelImpl)
                {
                    _ModelImpl = modelImpl;
                    _Nodes = modelImpl.SDKTree.Nodes.Select(n => new AnalyzableNode(n)).Concat(modelImpl.ToolTree.Nodes.Select(n => new AnalyzableNode(n))).ToArray();
                    _BaseDirectories = modelImpl.ToolMgr.ToolSearchLocations;
                }

                struct AnalyzableNode
                {
                    public readonly INodeWithDiskUsage Node;
                    public readonly AnalyzableNode[] Children;

                    public AnalyzableNode(INodeWithDiskUsage node)
                    {
                        Node = node;
                        // Children is null rather than an empty array, and a node without children
                        // is measured directly.
                        Children = node.GetAnalyzableChildren()?.ArraySelect(n => new AnalyzableNode(n)).NullIfEmpty();
                    }

                    /// <summary>
                    /// A parent's size is the sum of its children's sizes; a leaf measures its
                    /// FullPath, or counts 0 when it has none. Cancellation marks the node and
                    /// rethrows, which ends the whole walk. Any other error shows its message on
                    /// the node and counts as 0.
                    /// </summary>
                    public long AnalyzeUsageRecursively(IWorkProcessor ctx)
                    {
                        long size = 0;
                        Node.ReportDiskUsage(0, "analyzing");
                        if (!Children.IsNullOrEmpty())
                        {
                            foreach(var child in Children)
                                size += child.AnalyzeUsageRecursively(ctx);
                        }
                        else
                        {
                            try
                            {
                                if (Node.FullPath != null)
                                    size = Cleaner.MeasureDirectory(Node.FullPath, ctx).TotalBytes;
                            }
                            catch(OperationCanceledException)
                            {
                                Node.ReportDiskUsage(0, "canceled");
                                throw;
                            }
                            catch(Exception ex)
                            {
                                Node.ReportDiskUsage(0, ex.Message);
                                return 0;
                            }
                        }

                        Node.ReportDiskUsage(size, null);
                        return size;
                    }
                    
                }

                public bool NeedsGUIThreadCompletion => true;

                public void CompleteFromGUIThread()
                {
                    long toolSize = 0, sdkSize = 0;
                    // Only top-level nodes are summed, because each one's LastKnownSize already
                    // includes its children.
                    foreach(var n in _Nodes)
                    {
                        if (n.Node is SDKTreeNodeBase sdkNode)
                            sdkSize += sdkNode.LastKnownSize;
                        else if (n.Node is ToolTreeNodeBase toolNode)
                            toolSize += toolNode.LastKnownSize;
                    }

                    _ModelImpl.ReportDiskUsage(sdkSize, toolSize, _TotalBaseDirectoriesSize);
                }

                public void Dispose()
                {
                }

                public void Run(IWorkProcessor ctx)
                {
                    foreach ( var node in _Nodes)
                        node.AnalyzeUsageRecursively(ctx);
                    try
                    {
                        foreach(var dir in _BaseDirectories)
                        {
                            // Missing or empty search locations are skipped; each remaining
                            // location is measured without a work context.
                            if (!string.IsNullOrEmpty(dir.Path) && Directory.Exists(dir.Path))
                                _TotalBaseDirectoriesSize += Cleaner.MeasureDirectory(dir.Path, null).TotalBytes;
                        }
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Uses the same runner as Rescan, submitted in Replace mode.
            /// </summary>
            internal void AnalyzeDiskUsage()
            {
                _Rescanner.Submit(new AnalyzeUsageRequest(this), BackgroundJobRunner.JobStartMode.Replace);
            }

            /// <summary>
            /// Adapts the model to a modal dialog. Completion always returns true, and the content
            /// is the model's single Control instance, so every dialog shows the same control.
            /// </summary>
            private class ModalModel : IModalViewModelWithResult<bool>
			{
				private ModelImpl _ModelImpl;
				public ModalModel(ModelImpl modelImpl)
				{
					_ModelImpl = modelImpl;
				}
				public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
				{
					return true;
				}

				public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
				{
					window.Title = "Manage ESP-IDF checkouts";
					return _ModelImpl.Control;
				}
			}

			public IModalViewModelWithResult<bool> MakeModalModel()
			{
				return new ModalModel(this);
			}

			/// <summary>
			/// Throws when no SDK is selected; otherwise passes the selected SDK to Attach with the
			/// service located from the control.
			/// </summary>
			public void BuildTestProject()
			{
				var service = PortableGUIService.LocateOnce(Control, false);
				var sdk = (SDKTree.SelectedNode as SDKNode)?.SDK;
                if (sdk == null)
                    throw new Exception("Please select an ESP-IDF checkout");

				sdk.Attach(service);
            }

			public void ConfigureToolLocations(PortableGUIService service)
			{
				// The summary and the trees are refreshed only when the configuration call returns
				// true.
				if(ToolMgr.ConfigureToolSearchLocations(service))
				{
					OnPropertyChanged(nameof(LocationSummary));
					Rescan();
				}
			}
		}

        /// <summary>
        /// Common interface that lets the disk walk report into SDK and tool nodes alike: FullPath
        /// is what gets measured, and GetAnalyzableChildren gives the nodes to descend into.
        /// </summary>
        public interface INodeWithDiskUsage
        {
            string FullPath { get; }
            void ReportDiskUsage(long sizeInBytes, string specialMessage);
            INodeWithDiskUsage[] GetAnalyzableChildren();
        }
    }
}
