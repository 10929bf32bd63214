/*
 * Adapts configurations from the Visual Studio VC project engine to plugin interfaces.
 * VcConfigurationWrapper handles the name, the output folder and macro expansion. Its two
 * conversion methods change the engine configuration type in place and return a subtype wrapping
 * the same VCConfiguration. typeUnknown gives MakeConfiguration, which works through the NMake
 * tool. typeApplication gives MSBuildConfiguration, which works through the compiler, the linker
 * and the debug settings. Each subtype looks up its tool objects once, in its constructor, and
 * overrides its own conversion to return itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;
using VisualGDB.Interfaces.Plugins;

class VcConfigurationWrapper : IVCConfiguration
{
	/// <summary>
	/// Shared with the subclasses, which fetch their tool objects from this same configuration when
	/// they are constructed.
	/// </summary>
	protected VCConfiguration _Config;

	protected VcConfigurationWrapper(VCConfiguration config)
	{
		_Config = config;
	}

	/// <summary>
	/// Removes the configuration from its owning project first and then drops the reference, so any
	/// later call on this wrapper dereferences null.
	/// </summary>
	public void Remove()
	{
		(_Config.project as VCProject).RemoveConfiguration(_Config);
		_Config = null;
	}

	/// <summary>
	/// Name is the bare configuration name, such as Debug, while NameIncludingPlatform is the
	/// engine's combined form, such as Debug|Win32. Both setters store an empty string when given
	/// null.
	/// </summary>
	public string Name
	{
		get
		{
			return _Config.ConfigurationName;
		}
		set
		{
			if (value == null)
				value = "";
			_Config.ConfigurationName = value;
		}
	}

	public string NameIncludingPlatform
	{
		get
		{
			return _Config.Name;
		}
		set
		{
			if (value == null)
				value = "";
			_Config.Name = value;
		}
	}

	/// <summary>
	/// A configuration of type typeUnknown counts as a makefile one. ConvertToMakefileConfiguration
	/// sets exactly this type, and the project provider sets it on projects created without a
	/// template.
	/// </summary>
	public bool IsMakefileConfiguration { get { return _Config.ConfigurationType == ConfigurationTypes.typeUnknown; } }

	public string OutputDirectoryName
	{
		get
		{
			return _Config.OutputDirectory;
		}
		set
		{
			_Config.OutputDirectory = value;
		}
	}

	/// <summary>
	/// Switches the type in place and then returns a new wrapper over the same configuration.
	/// MakeConfiguration overrides this to return itself, so converting an already converted
	/// wrapper creates no further object.
	/// </summary>
	public virtual IMakeConfiguration ConvertToMakefileConfiguration()
	{
		_Config.ConfigurationType = ConfigurationTypes.typeUnknown;
		return new MakeConfiguration(_Config);
	}


	/// <summary>
	/// Same pattern for MSBuild: the type becomes typeApplication, and the returned wrapper reads
	/// this configuration's compiler, linker and debug settings.
	/// </summary>
	public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
	{
		_Config.ConfigurationType = ConfigurationTypes.typeApplication;
		return new MSBuildConfiguration(_Config);
	}
	public void DisableDefaultIncludeDirs() { }

	public string PlatformName { get { return ((VCPlatform)_Config.Platform).Name; } }

	/// <summary>
	/// Delegates to the engine's evaluation, so an expression like $(OutDir) comes back expanded
	/// for this configuration.
	/// </summary>
	public string ExpandMacros(string expression)
	{
		return _Config.Evaluate(expression);
	}

	/// <summary>
	/// Custom properties and design-time builds are not available through this wrapper; these three
	/// calls always throw NotSupportedException.
	/// </summary>
	public string GetCustomPropertyValue(string name, string project, bool fail)
	{
		throw new NotSupportedException();
	}

	public void SetCustomPropertyValue(string name, string value, string project)
	{
		throw new NotSupportedException();
	}

	public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets)
	{
		throw new NotSupportedException();
	}

	public bool TryRegisterPropertyChangeHandler(EventHandler handler)
	{
		try
		{
			return false;
		}
		catch
		{
			return false;
		}
	}
}

class MakeConfiguration : VcConfigurationWrapper, IMakeConfiguration
{
	/// <summary>
	/// Taken from the configuration's tool collection by name at construction and never looked up
	/// again.
	/// </summary>
	VCNMakeTool _Tool;

	public MakeConfiguration(VCConfiguration config) : base(config)
	{
		_Tool = (VCNMakeTool)((IVCCollection)config.Tools).Item("VCNMakeTool");
	}

	/// <summary>
	/// Copies the build, rebuild and clean commands, the output path, the include paths and the
	/// defines from another makefile configuration. With a null source, the values already on the
	/// tool stay unchanged. The chained constructor runs first, so _Tool is set before the setters
	/// use it.
	/// </summary>
	public MakeConfiguration(VCConfiguration config, IMakeConfiguration source) : this(config)
	{
		if(source != null)
		{
			BuildCommand = source.BuildCommand;
			RebuildCommandLine = source.RebuildCommandLine;
			CleanCommand = source.CleanCommand;
			MainExecutable = source.MainExecutable;
			IncludePaths = source.IncludePaths;
			PreprocessorDefinitions = source.PreprocessorDefinitions;
		}
	}

	public override IMakeConfiguration ConvertToMakefileConfiguration()
	{
		return this;
	}

	public string BuildCommand
	{
		get
		{
			return _Tool.BuildCommandLine;
		}
		set
		{
			if (_Tool == null)
				throw new NullReferenceException("NMake tool not available for current configuration");
			if (value == null)
				value = "";
			_Tool.BuildCommandLine = value;
		}
	}

	public string CleanCommand
	{
		get
		{
			return _Tool.CleanCommandLine;
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.CleanCommandLine = value;
		}
	}

	public string MainExecutable
	{
		get
		{
			return _Tool.Output;
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.Output = value;
		}
	}

	public string RebuildCommandLine
	{
		get
		{
			return _Tool.ReBuildCommandLine;
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.ReBuildCommandLine = value;
		}
	}

	public string IncludePaths
	{
		get
		{
			// IncludePaths is the only getter here that tolerates a missing NMake tool; it returns
			// an empty string in that case.
			if (_Tool != null)
				return _Tool.IncludeSearchPath;
			return "";
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.IncludeSearchPath = value;
		}
	}

	public string ForcedIncludes
	{
		get
		{
			return _Tool.ForcedIncludes;
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.ForcedIncludes = value;
		}
	}

	public string PreprocessorDefinitions
	{
		get
		{
			return _Tool.PreprocessorDefinitions;
		}
		set
		{
			if (value == null)
				value = "";
			_Tool.PreprocessorDefinitions = value;
		}
	}
}

/// <summary>
/// Include directories and macros map to the compiler tool, dependencies and library directories to
/// the linker tool, and DebugDirectory to the debug working directory. Unlike in MakeConfiguration,
/// these setters pass null straight through.
/// </summary>
class MSBuildConfiguration : VcConfigurationWrapper, IMSBuildConfiguration
{
	VCCLCompilerTool _CompilerTool;
	VCLinkerTool _LinkerTool;
	VCDebugSettings _DebugSettings;

	public MSBuildConfiguration(VCConfiguration config) : base(config)
	{
		_CompilerTool = (VCCLCompilerTool)((IVCCollection)config.Tools).Item("VCCLCompilerTool");
		_LinkerTool = (VCLinkerTool)((IVCCollection)config.Tools).Item("VCLinkerTool");
		_DebugSettings = (VCDebugSettings)config.DebugSettings;
	}

	public override IMSBuildConfiguration ConvertToMSBuildConfiguration()
	{
		return this;
	}

	public string IncludeDirectories
	{
		get
		{
			return _CompilerTool.AdditionalIncludeDirectories;
		}
		set
		{
			_CompilerTool.AdditionalIncludeDirectories = value;
		}
	}

	public string PreprocessorMacros
	{
		get
		{
			return _CompilerTool.PreprocessorDefinitions;
		}
		set
		{
			_CompilerTool.PreprocessorDefinitions = value;
		}
	}

	public string AdditionalDependencies
	{
		get
		{
			return _LinkerTool.AdditionalDependencies;
		}
		set
		{
			_LinkerTool.AdditionalDependencies = value;
		}
	}

	public string AdditionalLibraryDirectories
	{
		get
		{
			return _LinkerTool.AdditionalLibraryDirectories;
		}
		set
		{
			_LinkerTool.AdditionalLibraryDirectories = value;
		}
	}

	public void SetBasicSettings(bool isRelease)
	{
		_LinkerTool.GenerateDebugInformation = true;
		_CompilerTool.DebugInformationFormat = isRelease ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
		_CompilerTool.Optimization = isRelease ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
	}

	public string DebugDirectory
	{
		get
		{
			return _DebugSettings.WorkingDirectory;
		}
		set
		{
			_DebugSettings.WorkingDirectory = value;
		}
	}
}
