/*
 * Builds per-file tables once, at construction, from compilation-unit functions, function
 * definitions with their locals, and ELF module files. GetAnnotations later turns the tables into
 * editor annotation records for one requested file. Both tables are keyed by full local path, and
 * a function entry also records which memory region it falls in. A memory name is shown only when
 * more than one region is used. SetOptions and IsEnabled invoke the Refreshed handlers so
 * subscribers ask for annotations again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CppProjectEngine.Annotations;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

internal class StackUsageAnnotator : IAnnotationProvider2, IAnnotationBase
{
	private ProjectInfo3 _projectInfo;
	private readonly DirectoryWatcher _directoryWatcher;
	private StackUsageReport _stackUsageReport;
	private bool _hasMultipleMemories;
	private bool _isDisabled;

	private System.Action _onAnnotationsChanged;

	/// <summary>
	/// Keys compare without regard to letter case, so paths that differ only in case share one
	/// list. Both the compilation-unit loop and the ELF module loop append to the same list.
	/// </summary>
	private Dictionary<string, List<SourceEntry>> _functionsByFile = new Dictionary<string, List<SourceEntry>>(StringComparer.InvariantCultureIgnoreCase);
	private Dictionary<string, List<LayoutInfo>> _layoutByFile = new Dictionary<string, List<LayoutInfo>>(StringComparer.InvariantCultureIgnoreCase);
	private readonly ResourceDictionary _codeAnnotationResources = AppHost.q();

	/// <summary>
	/// Only FunctionAnnotation objects created after this call see the new report. Invoking the
	/// handlers is what makes the host request fresh annotations.
	/// </summary>
	public void SetOptions(StackUsageReport report)
	{
		_stackUsageReport = report;
		_onAnnotationsChanged?.Invoke();
	}

	public bool IsEnabled
	{
		get { return !_isDisabled; }
		set
		{
			// The flag is stored inverted, so the default false field means the annotator starts
			// enabled.
			_isDisabled = !value;
			_onAnnotationsChanged?.Invoke();
		}
	}

	public StackUsageAnnotator(SymbolCollection symbols, ElfModule[] modules, ProjectInfo3 projectInfo, string projectFile, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing info, BSPEngine.LoadedBSP.LoadedMCU mcu)
	{
		// The map is null unless the MCU's expanded form is an MCUFamily. In that case every
		// memory name stays null and no label gets an " in ..." suffix.
		var memoryMap = (mcu?.ExpandedMCU as BSPEngine.MCUFamily)?.MemoryMap;
		var usedMemories = new HashSet<string>();
		// Path mapping through the context is only available inside this block, because the
		// context is disposed at its end.
		using (var ctx = new ProjectContext(projectFile, info))
		{
			_projectInfo = projectInfo;
			// Each unit has its own try, so a throwing unit loses only its remaining functions.
			// Entries already added are kept.
			foreach (CompilationUnit unit in symbols.Symbols)
				try
				{
					foreach (CompilationUnit.Function2 function in unit.c)
					{
						var resolvedName = unit.b(function.p);
						var memoryName = memoryMap?.FindMatchingMemory(function.q)?.Name;
						if (memoryName != null)
							usedMemories.Add(memoryName);
						var fullPath = ctx.GetLocalPath(resolvedName);
						// Functions whose path resolves to null are dropped.
						if (fullPath != null)
							_functionsByFile.GetOrInsertNew(fullPath).Add(new SourceEntry(function, memoryName));
					}
				}
				catch { }

			// One try covers all definitions, so an exception stops the remaining ones but keeps
			// what was already added.
			try
			{
				foreach (Definition definition in symbols.Definitions)
				{
					var function = definition as Definition.FunctionSymbol;
					if (function == null)
						continue;

					var fileName = symbols.Strings.d(function.g);
					if (fileName == null || function.c < 0)
						continue;

					int? frameSize = function.a;
					// Definitions without a frame size are skipped, as are those whose file name
					// contains '<'.
					if (!frameSize.HasValue || fileName.Contains("<"))
						continue;

					// A frame entry uses Offset -1, so its label shows only the size, e.g. Size 24
					// gives "24 bytes".
					_layoutByFile.GetOrInsertNew(ctx.GetLocalPath(fileName)).Add(new LayoutInfo
					{
						Line = function.c,
						Offset = -1,
						Size = frameSize.Value
					});

					foreach (Definition.FunctionSymbol.LocalSymbol local in function.f)
					{
						if (local.d)
							continue;

						var localFile = symbols.Strings.d(local.v);
						if (localFile == null || local.b < 0 || local.y < 0)
							continue;

						// A null size lookup becomes -1, which hides the size part of the label.
						// Offset 8 alone gives "offset = 8", while Size 4 with Offset 8 gives "4
						// bytes, offset = 8".
						int? localSize = function.b1.g_2(local.f)?.e_2_2_2_2_2_2_2_2();
						_layoutByFile.GetOrInsertNew(ctx.GetLocalPath(localFile)).Add(new LayoutInfo
						{
							Line = local.b,
							Offset = local.y,
							Size = localSize.GetValueOrDefault(-1)
						});
					}
				}
			}
			catch
			{
			}
		}

		// These entries are keyed by Path.GetFullPath of the file path without ProjectContext
		// mapping. An exception in one file leaves the other files untouched.
		foreach (ElfModule module in modules.EnsureNotNull())
			foreach (ElfModule.ModuleFile file in module.d.EnsureNotNull())
			{
				if (file.h == null)
					continue;

				try
				{
					_functionsByFile.GetOrInsertNew(Path.GetFullPath(file.h)).AddRange(file.a.Select(symbol =>
					{
						var memoryName = memoryMap?.FindMatchingMemory(symbol.r)?.Name;
						if (memoryName != null)
							usedMemories.Add(memoryName);
						return new SourceEntry(symbol, memoryName);
					}));
				}
				catch
				{
				}
			}

		// Without an existing directory the watcher stays null, and each FunctionAnnotation then
		// gets null as its stack figure.
		try
		{
			if (Directory.Exists(projectInfo.b))
				_directoryWatcher = new DirectoryWatcher(projectInfo.b);
		}
		catch
		{
		}

		// Only two or more distinct memory names, counted across both sources, enable the memory
		// suffix in labels.
		_hasMultipleMemories = usedMemories.Count > 1;
	}

	/// <summary>
	/// Each accessor retries until the compare-exchange succeeds, so a handler is not lost when
	/// another thread changes the delegate between the read and the write.
	/// </summary>
	public event System.Action Refreshed
	{
		add
		{
			System.Action original, combined;
			do
			{
				original = _onAnnotationsChanged;
				combined = (System.Action)Delegate.Combine(original, value);
			}
			while (System.Threading.Interlocked.CompareExchange(ref _onAnnotationsChanged, combined, original) != original);
		}
		remove
		{
			System.Action original, mod;
			do
			{
				original = _onAnnotationsChanged; mod = (System.Action)Delegate.Remove(original, value);
			}
			while (System.Threading.Interlocked.CompareExchange(ref _onAnnotationsChanged, mod, original) != original);
		}
	}

	/// <summary>
	/// An empty default set is returned when the annotator is disabled or when building the records
	/// throws.
	/// </summary>
	public CodeAnnotationSet GetAnnotations(string filePath)
	{
		if (_isDisabled)
			return default(CodeAnnotationSet);

		// This may be null for an unreadable file, and GetIndentation then yields column 0.
		var lines = ReadLines(filePath);
		try
		{
			var records = _functionsByFile.GetOrDefault(Path.GetFullPath(filePath))?.Where(f => f.Address != 0).Select(f => new CodeAnnotationRecord()
			{
				Location = new SourceCoordinates(f.Line - 1, GetIndentation(lines, f.Line - 1)),
				Annotation = new FunctionAnnotation(this, f, _directoryWatcher?.j(filePath, f.Line), _stackUsageReport)
			}) ?? Enumerable.Empty<CodeAnnotationRecord>();

			var layouts = _layoutByFile.GetOrDefault(Path.GetFullPath(filePath))?.Select(l => new CodeAnnotationRecord()
			{
				Location = new SourceCoordinates(l.Line - 1, GetIndentation(lines, l.Line - 1)),
				Annotation = new LayoutAnnotation(this, l)
			}) ?? Enumerable.Empty<CodeAnnotationRecord>();

			// ToArray runs the deferred selectors here, inside the try, so their exceptions fall
			// into the catch below.
			return new CodeAnnotationSet() { Records = records.Concat(layouts).ToArray() };
		}
		catch
		{
		}

		return default(CodeAnnotationSet);
	}

	internal void Register()
	{
		AppHost.ActionRunner.ActiveSession?.b3()?.InnerService?.q?.j(this);
	}

	/// <summary>
	/// Counts leading whitespace, so "    int x;" gives 4. A null array or an out-of-range index
	/// gives 0.
	/// </summary>
	public static int GetIndentation(string[] lines, int ldx)
	{
		if (ldx < 0 || lines == null || ldx >= lines.Length)
			return 0;

		return lines[ldx].Length - lines[ldx].TrimStart().Length;
	}

	/// <summary>
	/// Read failures return null instead of throwing, and callers treat null as having no lines.
	/// </summary>
	public static string[] ReadLines(string filename)
	{
		try
		{
			return System.IO.File.ReadAllLines(filename);
		}
		catch
		{
		}

		return null;
	}

	/// <summary>
	/// Id is the key into the report's FunctionStacks and is also passed to both navigation calls.
	/// </summary>
	public struct SourceEntry
	{
		public readonly ulong Address;
		public readonly int Line;
		public readonly string SymbolName;
		public readonly ulong Id;
		public readonly string MemoryName;

		public SourceEntry(ElfModule.SymbolRecord f, string memoryName = null)
		{
			Address = f.e;
			Line = f.q;
			SymbolName = f.l;
			Id = f.r;
			MemoryName = memoryName;
		}

		public SourceEntry(CompilationUnit.Function2 f, string memoryName = null)
		{
			Address = f.w1;
			Id = f.q;
			Line = f.b2;
			SymbolName = f.h1;
			MemoryName = memoryName;
		}
	}

	private class FunctionAnnotation : ICodeAnnotation
	{
		readonly StackUsageAnnotator _owner;
		readonly SourceEntry _function;
		readonly int? _componentStackUsage;
		readonly bool _usableDescriptor;
		readonly StackUsageReport.FunctionStackUsage _descriptor;

		public FunctionAnnotation(StackUsageAnnotator owner, SourceEntry function, int? componentStackSize, StackUsageReport report)
		{
			_owner = owner;
			_function = function;
			_componentStackUsage = componentStackSize;
			// Without a report, or without an entry for this Id, the annotation shows only the
			// main label.
			if (report != null)
				_usableDescriptor = report.FunctionStacks.TryGetValue(function.Id, out _descriptor);
		}

		public object TypeKey => typeof(StackUsageAnnotator);
		public int InTypePriority => 0;
		public int SortOrder => 10;
		public double InitialHeight => 13;

		public FrameworkElement CreateInstance()
		{
			string str = KeyValueSplitter.FormatSize((long) _function.Address, true);

			if (_function.MemoryName != null && _owner._hasMultipleMemories)
				str += " in " + _function.MemoryName;

			// The suffix is added only for positive values, e.g. 32 gives " + 32 bytes in stack".
			if (_componentStackUsage != null && _componentStackUsage.Value > 0)
				str += string.Format(" + {0} bytes in stack", _componentStackUsage);

			var mainLabel = new CppProjectEngine.GUI.WPF.CodeAnnotationLabel(_owner._codeAnnotationResources, AppHost.GUIService) {Label = str};
			mainLabel.Clicked += NavigateToFunction;
			if (!_usableDescriptor)
				return mainLabel;

			// When a report entry exists, its text goes in a second clickable label, set beside
			// the main one with a spacer.
			var stackLabel = new CppProjectEngine.GUI.WPF.CodeAnnotationLabel(_owner._codeAnnotationResources, AppHost.GUIService) {Label = _descriptor.ToString()};
			stackLabel.Clicked += NavigateToStackInformation;

			return new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Children =
				{
					mainLabel, new CppProjectEngine.GUI.WPF.CodeAnnotationSpacer(_owner._codeAnnotationResources),
					stackLabel
				}
			};
		}

		void NavigateToFunction()
		{
			_owner._projectInfo.NavigateToSymbol(_function.SymbolName, _function.Id);
		}

		private void NavigateToStackInformation()
		{
			_owner._projectInfo.NavigateToStackReportEntry(_function.Id);
		}
	}

	class LayoutAnnotation : ICodeAnnotation
	{
		readonly StackUsageAnnotator _owner;
		readonly LayoutInfo _descriptor;

		public LayoutAnnotation(StackUsageAnnotator owner, LayoutInfo descriptor)
		{
			_owner = owner;
			_descriptor = descriptor;
		}

		public object TypeKey => typeof(StackUsageAnnotator);
		public int InTypePriority => 0;
		public int SortOrder => 10;
		public double InitialHeight => 13;

		public FrameworkElement CreateInstance()
		{
			// The label stays empty when Size is not positive and Offset is negative.
			string str = "";

			if (_descriptor.Size > 0)
			{
				str += string.Format("{0} bytes", _descriptor.Size);
			}

			if (_descriptor.Offset >= 0)
			{
				if (str.Length > 0)
					str += ", ";

				str += string.Format("offset = {0}", _descriptor.Offset);
			}

			return new CppProjectEngine.GUI.WPF.CodeAnnotationLabel(_owner._codeAnnotationResources, AppHost.GUIService) {Label = str};
		}
	}

	private class ProjectContext : System.IDisposable
	{
		private ProjectConfiguration _configuration;

		public ProjectContext(string filename, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing ideProjectInfo)
		{
			try
			{
				VisualGDB.VisualGDBProjectSettings2 settings = VisualGDB.VisualGDBProjectSettings2.Load(new VisualGDB.ProjectSettingsFileInfo(filename));
				_configuration = new ProjectConfiguration(settings, null, ideProjectInfo, false, null, ContextFlags.Default, null);
			}
			catch
			{
			}
		}

		public void Dispose()
		{
			_configuration?.Dispose();
		}

		public string GetLocalPath(string path)
		{
			// Only paths starting with '/' are mapped, and only while a configuration was loaded.
			// A mapped result replaces the path only if that file exists.
			if (path?.StartsWith("/") == true && _configuration != null)
			{
				var resolved = ((PathSegments)_configuration).CurrentSourceDirMapping
					.GDBSourcePathToLocalSourcePath(PathUtil2.NormalizePath(path),
						_configuration.BuildEnv, false, false);

				if (resolved != null && System.IO.File.Exists(resolved))
					path = resolved;
			}

			// A null path stays null, and callers skip it or use it as a key.
			if (path == null)
				return path;

			return Path.GetFullPath(path);
		}
	}

	/// <summary>
	/// Line is one-based. An Offset of -1 marks a whole-frame entry, and a Size of -1 means the
	/// size is unknown.
	/// </summary>
	private struct LayoutInfo
	{
		public int Line;
		public int Offset;
		public int Size;
	}
}
