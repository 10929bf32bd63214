/*
 * Imports a toolchain from a user-chosen or given path, either locally or on a remote host
 * described by the optional host settings, and returns the key of the saved toolchain. Import gets
 * a path from a remote browse dialog, a local file dialog or its argument, and wraps it in a
 * nested token. For local paths the token first looks for an existing toolchain.xml or
 * CustomToolchain.xml. Unless that definition is reused, the token asks the provider to import the
 * toolchain and the user edits a clone before saving. Load returns such a token without importing
 * or saving, for multi-step callers.
 */
using System;
using System.IO;

using BSPEngine;

using Dravidor.GUI.Portable.Services;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.WPF.Wizards.Toolchains;

public class FileToolchainImporter : BasicToolchainProviderBase, IMultiStepToolchainImporter
{
	/// <summary>
	/// Passed through AliasStore.MakeCopy before each use rather than used directly; whether it is
	/// valid decides local versus remote handling.
	/// </summary>
	readonly ZalmeZa.Commands.RemoteHostSettings HostSettings;
	public readonly IToolchainProvider Host;
	ToolchainType ToolchainType;

	public FileToolchainImporter(IToolchainProvider provider, string providerID, ToolchainProviderIcon icon, ToolchainType toolchainType, ZalmeZa.Commands.RemoteHostSettings settings = null) : base(icon, providerID)
	{
		HostSettings = settings;
		ToolchainType = toolchainType;
		Host = provider;
	}

	public string Filter => Host.FileFilter;

	public override ToolchainKey Run()
	{
		return Import(null);
	}

	public ToolchainKey Import(string inputFile)
	{
		var settings = AppHost.ActionRunner.Stores.AliasStore.MakeCopy(HostSettings, true);
		bool isRemote = ZalmeZa.Commands.RemoteHostSettings.IsValid(settings);

		string fileName;
		ImportableToolchainToken Support;

		// A null path, as passed by Run, means the user must pick one; cancelling either dialog
		// throws OperationCanceledException.
		if (inputFile == null)
		{
			if (isRemote)
			{
				// The connection only serves the remote file browser and is disposed as soon as a
				// path is chosen.
				using (CommandRunner2 target = AppHost.ActionRunner.Connections.Connect(settings, ConnectionMode.Generic, null))
					fileName = AppHost.DisplayOpenFileDialog(new NameResolver(target.StartInteractiveProcessSimple), null, null, settings.HostName, FileDialogType.Open, false);

				if (fileName == null)
					throw new OperationCanceledException();
			}
			else
			{
				fileName = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, Host.InstallerMask, Filter));
				if (fileName == null)
					throw new OperationCanceledException();
			}

			Support = GetSupport(fileName, settings);
		}
		else
			Support = new ImportableToolchainToken(this, settings, inputFile, new TextValue { Primary = inputFile });

		bool modified = false;
		// Re-imports when no existing definition was found; when one exists, an .xml source reuses
		// it silently, while any other source asks the user and re-imports on "No".
		if (Support.ExistingDefinitionFile == null || (!Support.IsXml && !Dialogs2.ShowQuestion("Reuse toolchain summary from " + Support.ExistingDefinitionFile + "?")))
		{
			Support.ImportToolchain();

			// ImportToolchain sets a custom container, so this mainly rejects a container whose
			// MutableToolchain is null.
			if (!(Support.Toolchain is ImportedCustomToolchainContainer import) || import.MutableToolchain == null)
				throw new Exception("Failed to compute toolchain definition");

			// The user edits a clone, so cancelling leaves the imported definition untouched; it
			// is stored back only after a confirmed edit.
			var definition = import.MutableToolchain.Toolchain.Clone();

			if (!HostResolver.EditToolchain(definition, settings, true))
				throw new OperationCanceledException();

			import.MutableToolchain.Toolchain = definition;
			modified = true;
		}

		// Tells Save whether the definition was rebuilt; a reused existing definition is saved
		// with false.
		return Support.Toolchain.Save(modified);
	}

	ImportableToolchainToken GetSupport(string input, ZalmeZa.Commands.RemoteHostSettings settings)
	{
		return new ImportableToolchainToken(this, settings, input, Host.Analyze(input));
	}

	public IImportableToolchainToken Load(string fileName)
	{
		var settings = AppHost.ActionRunner.Stores.AliasStore.MakeCopy(HostSettings, true);
		return GetSupport(fileName, settings);
	}

	class ImportableToolchainToken : IImportableToolchainToken
	{
		readonly ZalmeZa.Commands.RemoteHostSettings settings;
		readonly FileToolchainImporter parent;
		public readonly string SourcePath;
		public readonly TextValue Location;
		private readonly string existingDefinitionFile;

		IImportedToolchainContainer toolchain;

		public ImportableToolchainToken(FileToolchainImporter parent, ZalmeZa.Commands.RemoteHostSettings settings, string fileName, TextValue location)
		{
			this.settings = settings;
			this.parent = parent;
			this.SourcePath = fileName;
			Location = location;

			// The existing-definition probe uses the local file system, so it only runs for local
			// settings; any failure is swallowed and just means nothing is reused.
			if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(settings))
			{
				try
				{
					string bspFile = Path.Combine(location.Primary, "toolchain.xml");
					if (File.Exists(bspFile))
					{
						// The result is not kept; a file that fails to parse throws into the catch
						// before LoadedToolchain is built.
						BSPEngine.XmlTools.LoadObject<BSPEngine.Toolchain>(bspFile);
						var tc = LoadedToolchain.Load(new ToolchainSource.Other(Path.GetDirectoryName(bspFile)), null);
						Toolchain = new ImportedBSPToolchainContainer(tc, false);
						this.existingDefinitionFile = bspFile;
					}
				}
				catch
				{
				}

				// CustomToolchain.xml is tried only when no toolchain.xml definition was loaded.
				if (Toolchain == null)
				{
					try
					{
						string cctfile = Path.Combine(location.Primary, "CustomToolchain.xml");
						if (File.Exists(cctfile))
						{
							var ctc = BSPEngine.XmlTools.LoadObject<CustomToolchain>(cctfile);
							Toolchain = new ImportedCustomToolchainContainer(ctc, this.settings, Location, false);
							this.existingDefinitionFile = cctfile;
						}
					}
					catch
					{
					}
				}
			}
		}

		public bool IsXml => SourcePath.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase);

		public string ExistingDefinitionFile => existingDefinitionFile;

		public IImportedToolchainContainer Toolchain { get => toolchain; private set => toolchain = value; }

		public void ImportToolchain()
		{
			// Asks the provider to build the definition from the location; a null result aborts
			// the import.
			var def = parent.Host.Import(Location) ?? throw new Exception("Failed to import the toolchain. Please check VisualGDB Diagnostics Console for more details.");

			var ctc = new CustomToolchain
			{
				Name = def.Name ?? parent.Host.DefaultName,
				Toolchain = def,
				Type = parent.ToolchainType
			};

			var settings = AppHost.ActionRunner.Stores.AliasStore.MakeCopy(parent.HostSettings, true);
			// Remote toolchains get an ID from the location's secondary path, with trailing '/'
			// and then '-' trimmed, while local ones use the toolchain name. The settings here are
			// a fresh copy of the parent's settings, not the token's own copy.
			if (ZalmeZa.Commands.RemoteHostSettings.IsValid(settings))
				ctc.Toolchain.UniqueID = AppHost.FrameworkCatalog.Toolchains.GetGenericGUID(PathUtil2.ToFullPath(Location.Secondary.TrimEnd('/')).TrimEnd('-'), settings);
			else
				ctc.Toolchain.UniqueID = AppHost.FrameworkCatalog.Toolchains.GetGenericGUID(ctc.Name, settings);

			Toolchain = new ImportedCustomToolchainContainer(ctc, this.settings, Location, true);
		}
	}
}
