/*
 * Top node of an ESP-IDF project. It is a target node for the project's main target and also holds
 * a second target node for the project target, whose top-level items it reuses. TrySetName
 * refreshes both nodes from new project data. AddExtraItems builds the top-level list from the SDK
 * config and components items, the inner node's items, a partition table description read from SDK
 * config entries, the bootloader item and the host's feature items. EspIdfCommandHandler adds
 * flashing-mode, flashing, reload and open-target actions to the target command handler and sends
 * leaf commands to the context with no group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;

partial class EspIdfProjectNode : CMakeTargetNode, IRemotableTargetConfigurationSummary
{
	/// <summary>
	/// A missing main target stops construction with an exception, because the base node needs a
	/// target.
	/// </summary>
	public EspIdfProjectNode(ProjectContext a, EspIdfProjectData b) : base(a, b.MainTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		// The inner node must exist before TrySetName at the end of the constructor, because that
		// method renames it first.
		projectData = new CMakeTargetNode(a, b.ProjectTarget, false);
		SupportFiltering = true;
		sdkProject = b;
		Image = CMakeImageIndex.Espressif;
		TrySetName(b);
	}

	public override bool IsRunnable => true;

	public override string OutputName => Name;

	public override void Rename(string newName)
	{
		((CMakeProjectController)Host.ProjectController).RenameProject(newName);
		DisplayName = newName;
	}

	public override ProjectContents Contents { get { return new ProjectContents(((EspIdfHost)Host).ContentRoot); } }

	protected override void ReplaceChildren(List<SourceFile> metaTargets)
	{
		base.ReplaceChildren(metaTargets);
		// Decrementing i after RemoveAt rechecks the slot the next element moved into. For
		// example, with debug entries at 2 and 3, removing 2 shifts the second one to 2, and i--
		// checks it again.
		for (int i = 0; i < metaTargets.Count; i++)
			if (metaTargets[i].TargetID is SourceItemBase.TargetDebugSettingsObject)
				metaTargets.RemoveAt(i--);

		// Preset reload targets are inserted at the front after the removal pass, so that pass
		// never filters them.
		metaTargets.InsertRange(0, Host.GetPresetReloadTargets());
	}

	public override bool TrySetName(object a)
	{
		EspIdfProjectData sdkProject = a as EspIdfProjectData;
		if (sdkProject == null)
			return false;
		// The project data is stored even if the target checks below fail.
		this.sdkProject = sdkProject;
		if (sdkProject.MainTarget == null || sdkProject.ProjectTarget == null)
			return false;

		// The inner project-target node is renamed first; if it rejects the data, the main target
		// is not updated.
		if (!projectData.TrySetName(sdkProject.ProjectTarget))
			return false;

		if (!base.TrySetName(sdkProject.MainTarget))
			return false;

		// Replaces the name set by the base TrySetName with the main target's model name, so no
		// lib prefix is stripped here.
		DisplayName = PathHelper.GetBaseName(sdkProject.MainTarget.Model.name);
		return true;
	}

	private PartitionTableInfo GetPartitionTableObject()
	{
		try
		{
			var ppd = ((ProjectContext)Host).ProjectData;
			var sc = ppd != null ? ppd.SdkConfig : null;
			if (sc == null)
				throw new Exception("Missing SDKConfig values");

			var partitionTableObject = new PartitionTableInfo
			{
				SourceFileRelativePath = sc.GetEntry("PARTITION_TABLE_FILENAME")?.GetString()
			};

			var partitionTableOffset = sc.GetEntry("PARTITION_TABLE_OFFSET")?.GetNumber();
			// A missing entry leaves Offset null; otherwise the number is cast to int.
			partitionTableObject.Offset = partitionTableOffset != null ? (int?)partitionTableOffset.Value : null;

			// Single-app wins over two-OTA; if neither is enabled, the layout is MergeAllFiles.
			if (sc.GetEntry("PARTITION_TABLE_SINGLE_APP")?.IsEnabled ?? false)
				partitionTableObject.CreationMode = PartitionLayout.OneApplication;
			else if (sc.GetEntry("PARTITION_TABLE_TWO_OTA")?.IsEnabled ?? false)
				partitionTableObject.CreationMode = PartitionLayout.TwoOta;
			else
				partitionTableObject.CreationMode = PartitionLayout.MergeAllFiles;

			// Only relative paths are resolved. MergeAllFiles resolves against the project
			// directory, the other layouts under the SDK. For example, x.csv becomes
			// ProjectDirectory/x.csv, or SdkDirectory/components/partition_table/x.csv.
			if (partitionTableObject.SourceFileRelativePath != null && !Path.IsPathRooted(partitionTableObject.SourceFileRelativePath))
			{
				if (partitionTableObject.CreationMode == PartitionLayout.MergeAllFiles)
					partitionTableObject.SourceFileRelativePath = Path.Combine(ppd.ProjectDirectory, partitionTableObject.SourceFileRelativePath);
				else
					partitionTableObject.SourceFileRelativePath = PathExtensions.CombinePaths(new string[] { ppd.SdkDirectory, "components", "partition_table", partitionTableObject.SourceFileRelativePath });
			}
			return partitionTableObject;
		}
		catch (System.Exception ex)
		{
			Logger.Instance.WriteWarning(ex, "failed to create partition table object");
			return null;
		}
	}


	protected override void AddExtraItems(ref IEnumerable<TreeItem> topLevelRefs)
	{
		base.AddExtraItems(ref topLevelRefs);

		// Replaces the list from the base call instead of extending it; WhereNotNull drops a null
		// partition table or any absent item.
		topLevelRefs = new TreeItem[] { sdkProject.SdkConfigItem, sdkProject.ComponentsItem }.Concat(projectData.GetTopLevelItems(false)).Concat(new TreeItem[] { GetPartitionTableObject(), sdkProject.BootloaderItem }).Concat(Host.GetTopLevelFeatureItems()).WhereNotNull();
	}

	public void SetImageVariant(bool esp32_c3)
	{
		// False selects the ESP32 icon.
		Image = esp32_c3 ? CMakeImageIndex.ESP32C3 : CMakeImageIndex.ESP32;
	}

	protected override SourceItemBase.CommandHandlerBase CreateHandler()
	{
		return new EspIdfCommandHandler(this);
	}

	protected partial class EspIdfCommandHandler : CMakeTargetNode.TargetCommandHandler
	{
		public EspIdfCommandHandler(EspIdfProjectNode a) : base(a)
		{
			m_Project = a;
		}

		public override Nullable<bool> CanExecute(object a)
		{
			switch(a)
			{
				case BuildAction cmd:
					switch(cmd)
					{
						case BuildAction.FlashOncePerSession:
							// Once-per-session is enabled only in that mode; normal,
							// bootloader-and-app and app-only flashing only outside it;
							// flash-each-time only in its own mode.
							return new Nullable<bool>(((EspIdfHost)Host).FlashSettings.Mode == FlashingMode.FlashOncePerDebuggingSession);
						case BuildAction.ReloadProject:
							return new Nullable<bool>(true);
						case BuildAction.FlashNormally:
						case BuildAction.FlashBootloaderAndApp:
						case BuildAction.FlashAppOnly:
							return new Nullable<bool>(((EspIdfHost)Host).FlashSettings.Mode != FlashingMode.FlashOncePerDebuggingSession);
						case BuildAction.FlashEachTime:
							return new Nullable<bool>(((EspIdfHost)Host).FlashSettings.Mode == FlashingMode.FlashEachTime);
					}
					break;
				case CommandId leaf:
					// Unlike the base handler, leaf commands here are decided with no group.
					return ((ProjectContext)m_Project.Host).IsPreferredLeafItem(leaf, null);
			}
			return base.CanExecute(a);
		}

		public override void Execute(ICommandSource a, object b)
		{
			if (b is BuildAction)
			{
				BuildAction cmd = (BuildAction)b;
				switch (cmd)
				{
					case BuildAction.FlashOncePerSession:
						Host.EnableOneTimeFlashing();
						return;
					case BuildAction.FlashNormally:
						Host.SetFlashingMode(ProjectHost.FlashChoice.Normal, null);
						return;
					case BuildAction.FlashEachTime:
						Host.SetFlashingMode(ProjectHost.FlashChoice.EachTime, null);
						return;
					case BuildAction.ReloadProject:
						// The operation handle is disposed at once; with no workspace or no
						// operation, nothing happens.
						ShellHost.Instance.Workspace?.BeginOperation(ShellOperation.Reload, true)?.Dispose();
						return;
					case BuildAction.OpenProjectTarget:
						Host.ProjectController.OpenTarget(m_Project.projectData.Target);
						return;
					case BuildAction.FlashBootloaderAndApp:
					case BuildAction.FlashAppOnly:
						// One Flash call serves both actions; the flag says whether the bootloader
						// is flashed along with the app.
						Host.Flash(cmd == BuildAction.FlashBootloaderAndApp, null);
						return;
				}
			}
			else if (b is CommandId)
			{
				var leaf = (CommandId)b;
				((ProjectContext)m_Project.Host).ExecuteLeafCommand(leaf, null);
				return;
			}
			// Build actions not handled above, and other command types, reach the base handler.
			base.Execute(a, b);
		}
	}
}
