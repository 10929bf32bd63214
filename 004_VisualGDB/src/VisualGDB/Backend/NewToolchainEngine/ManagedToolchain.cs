using System;
using BSPEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// A toolchain that the program knows: one installed from a package (its toolchain.xml, see
	/// <see cref="LoadedToolchain"/>) or one described by the user (<see cref="CustomToolchain"/>).
	/// Either way it is computed into a <see cref="ToolchainDefinition"/>, which is evaluated for a
	/// build into a <see cref="ToolchainInfo"/>.
	/// </summary>
	public class ManagedToolchain : FullToolchainInfo
	{
		public readonly LoadedToolchain BSPToolchain;
		public readonly CustomToolchain CustomToolchain;
		ToolchainDefinition _ComputedToolchain;

		public ManagedToolchain(LoadedToolchain toolchain)
		{
			BSPToolchain = toolchain ?? throw new ArgumentNullException("toolchain");
		}

		public ManagedToolchain(CustomToolchain toolchain)
		{
			CustomToolchain = toolchain ?? throw new ArgumentNullException("toolchain");
		}

		/// <summary>
		/// A toolchain that computes its own definition (the Pico SDK's).
		/// </summary>
		protected ManagedToolchain()
		{
		}

		/// <summary>
		/// The toolchain's directory; null for a custom toolchain whose tools are found through
		/// PATH.
		/// </summary>
		public virtual string Location => BSPToolchain != null ? BSPToolchain.Directory : CustomToolchain.Toolchain?.Location;

		public override string UniqueID => BSPToolchain != null ? BSPToolchain.Toolchain.ToolchainID : CustomToolchain.Toolchain?.UniqueID;

		public override string Name => BSPToolchain != null ? BSPToolchain.Toolchain.ToString() : CustomToolchain.Name ?? CustomToolchain.Toolchain?.Name;

		/// <summary>
		/// A package toolchain is told apart by its compiler version; a custom one has none.
		/// </summary>
		public ToolchainKey Key => new ToolchainKey(UniqueID, BSPToolchain?.Toolchain.GCCVersion);

		/// <summary>
		/// Imported and custom toolchains can be removed from the list; ones installed or found
		/// elsewhere cannot.
		/// </summary>
		public override bool IsDeletable => CustomToolchain != null || BSPToolchain.Source is ToolchainSource.Imported;

		public override ToolchainIconType Icon
		{
			get
			{
				if (CustomToolchain != null)
					return CustomToolchain.Toolchain?.IsCygwin == true ? ToolchainIconType.Cygwin : CustomToolchain.Toolchain?.UnixSystem == true ? ToolchainIconType.Linux : ToolchainIconType.Windows;
				return BSPToolchain.Toolchain.IsCygwinBased ? ToolchainIconType.Cygwin : ToolchainIconType.Embedded;
			}
		}

		public override string DetailLine => Location;

		public override string UserFriendlyTarget => BSPToolchain?.Toolchain.GNUTargetID ?? (CustomToolchain.Toolchain?.UnixSystem == true ? "Linux" : null);

		/// <summary>
		/// The custom toolchain's definition, or one computed from the package toolchain: its
		/// programs under $(ToolchainDir) with the toolchain's prefix, its binary directory before
		/// PATH and its extra environment.
		/// </summary>
		public virtual ToolchainDefinition ComputedToolchain
		{
			get
			{
				if (CustomToolchain != null)
					return CustomToolchain.Toolchain;
				return _ComputedToolchain ?? (_ComputedToolchain = ComputeDefinition(BSPToolchain));
			}
		}

		static ToolchainDefinition ComputeDefinition(LoadedToolchain loaded)
		{
			Toolchain toolchain = loaded.Toolchain;
			string binDir = loaded.DirectoryReferenceForCommandTemplates + (string.IsNullOrEmpty(toolchain.BinaryDirectory) ? "" : "\\" + toolchain.BinaryDirectory);

			var definition = new ToolchainDefinition(false)
			{
				UniqueID = toolchain.ToolchainID,
				Name = toolchain.ToString(),
				Location = loaded.Directory,
				GCC = loaded.MakeToolName("gcc", toolchain.GCCExecutable),
				GXX = loaded.MakeToolName("g++", toolchain.GXXExecutable),
				GDB = loaded.MakeToolName("gdb", toolchain.GDBExecutable),
				AR = loaded.MakeToolName("ar", null),
				OBJCOPY = loaded.MakeToolName("objcopy", null),
				Make = ResolveMakeOrNinja(toolchain.Make, binDir),
				Ninja = ResolveMakeOrNinja(toolchain.Ninja, loaded.DirectoryReferenceForCommandTemplates),
				AdditionalPathDirectories = loaded.GetAdditionalPath(),
				ExtraEnvironment = toolchain.ExtraEnvironment,
				IsCygwin = toolchain.IsCygwinBased,
				ArgumentEscapingMode = toolchain.ArgumentEscapingMode,
				SourceDirMapping = new SourceDirMapping(),
				BSPToolchainObject = loaded,
			};
			return definition;
		}

		/// <summary>
		/// make and ninja are given relative to a base directory, as a full path, or starting with a
		/// $(macro); null when the toolchain has none.
		/// </summary>
		static string ResolveMakeOrNinja(string value, string baseDirectory)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			if (value.StartsWith("$(") || System.IO.Path.IsPathRooted(value))
				return value;
			return baseDirectory + "\\" + value;
		}

		/// <summary>
		/// The folder under the user's local application data where imported toolchains are linked,
		/// one subfolder per toolchain key; <see cref="ToolchainDetector"/> loads them from there.
		/// </summary>
		public static string LinkDirectory => System.IO.Path.Combine(AppHost.DataDirectory, "ToolchainLinks");

		public const string LinkFileName = "location.txt";

		/// <summary>
		/// Links the toolchain's directory under the user's local application data, so that the
		/// toolchain is found again with the installed ones. With storeDefinition the definition is
		/// kept beside the link too (for a directory where it could not be written).
		/// </summary>
		public void CreateLinkUnderLocalAppData(bool storeDefinition)
		{
			var key = Key;
			string dir = System.IO.Path.Combine(LinkDirectory, string.IsNullOrEmpty(key.Version) ? key.ID : key.ID + "-" + key.Version);
			System.IO.Directory.CreateDirectory(dir);
			System.IO.File.WriteAllText(System.IO.Path.Combine(dir, LinkFileName), Location);
			if (storeDefinition)
			{
				if (BSPToolchain != null)
					XmlTools.SaveObject(BSPToolchain.Toolchain, System.IO.Path.Combine(dir, LoadedToolchain.DefinitionFileName));
				else
					XmlTools.SaveObject(CustomToolchain, System.IO.Path.Combine(dir, "CustomToolchain.xml"));
			}
		}

		/// <summary>
		/// The toolchain as it runs for a build: its tools, environment and sysroot. Variables of
		/// the settings are expanded in the tool paths.
		/// </summary>
		public ToolchainInfo Evaluate(BuildEnvironment settings, EvaluationContext2 context)
		{
			return new ToolchainInfo(ComputedToolchain, Location, settings, BSPToolchain, this, context);
		}
	}
}
