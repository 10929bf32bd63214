using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The code model of an embedded project as read from its build output: the built targets (keyed
/// by their output file), the sources compiled into each of them and the flags they were built with.
/// </summary>
public class CodeModel2
{
	public readonly Dictionary<ComponentEntry, ItemTreeNode> Targets = new Dictionary<ComponentEntry, ItemTreeNode>();

	/// <summary>
	/// Sources seen in the build output without a target of their own.
	/// </summary>
	public List<SourceFileInfo> Sources;

	public enum ItemScope
	{
		Direct,
		Recursive,
	}

	/// <summary>
	/// Where a target comes from (a component folder, an ELF file with its components); its child
	/// nodes are the targets built into it.
	/// </summary>
	public interface ComponentSource
	{
		ItemTreeNode[] Children { get; }

		ItemTreeNode FindItem(ItemQuery query);
	}

	public class ItemQuery
	{
	}

	/// <summary>
	/// What a kind of project keeps with one target's edits until the next query (the tests added
	/// to an mbed target); one of each type a target, made on first use (TargetEdits.GetOrCreate).
	/// </summary>
	public abstract class Annotation
	{
	}

	/// <summary>
	/// One compiled source: the file, the object file built from it and the compiler arguments.
	/// </summary>
	public class SourceFileInfo
	{
		public readonly ComponentEntry Entry;
		public readonly ComponentEntry ObjectFile;
		public readonly string[] Arguments;

		public SourceFileInfo(ComponentEntry entry, ComponentEntry objectFile, IEnumerable<string> arguments)
		{
			Entry = entry;
			ObjectFile = objectFile;
			Arguments = arguments?.ToArray() ?? new string[0];
		}
	}

	public class InputInfo
	{
		public ComponentEntry Entry;
		public SourceFileInfo Source;

		public InputInfo()
		{
		}

		public InputInfo(SourceFileInfo source)
		{
			Source = source;
			Entry = source?.Entry;
		}

		/// <summary>
		/// How the input was compiled: its location (Entry) and the argument sets of its compiler
		/// command line.
		/// </summary>
		public CompilationInfo Compilation => new CompilationInfo(this);
	}

	public class CompilationInfo
	{
		readonly InputInfo _Input;

		public CompilationInfo(InputInfo input)
		{
			_Input = input;
		}

		public ComponentEntry Location
		{
			get => _Input.Entry;
			set => _Input.Entry = value;
		}

		/// <summary>
		/// The argument sets of the compiler command line: the source's own arguments, a set that no
		/// other input shares (none without a source).
		/// </summary>
		public HeaderEntry[] FlagSets => _Input.Source == null ? new HeaderEntry[0] : new[] { new HeaderEntry(_Input.Source.Arguments, false) };
	}

	/// <summary>
	/// A set of compiler arguments of one or (IsShared) several inputs.
	/// </summary>
	public class HeaderEntry
	{
		public readonly string[] CommandLine;
		public readonly bool IsShared;

		public HeaderEntry(string[] commandLine, bool isShared)
		{
			CommandLine = commandLine ?? new string[0];
			IsShared = isShared;
		}
	}

	/// <summary>
	/// A built target (an executable or a library) with the inputs it was built from.
	/// </summary>
	public class ItemTreeNode
	{
		public ComponentEntry Output;
		public List<InputInfo> Inputs = new List<InputInfo>();
		public string[] LinkerArguments;
		public bool IsLibrary;

		/// <summary>
		/// Data the project type attaches to the target (the Arduino library or sketch files).
		/// </summary>
		public object Extension;

		/// <summary>
		/// The build system's own record of the target (the ESP-IDF component record).
		/// </summary>
		public object Model;

		public ComponentSource Source;

		public ComponentEntry Entry => Output;
		public string FullPath => Output?.FullPath;
		public bool IsStaticLibrary => IsLibrary;

		/// <summary>
		/// The target's own inputs; with <see cref="ItemScope.Recursive"/> also those of the targets
		/// built into it (the children of its source), depth first.
		/// </summary>
		public IEnumerable<InputInfo> GetInputs(ItemScope scope)
		{
			return GetInputs(scope, new HashSet<ItemTreeNode>());
		}

		IEnumerable<InputInfo> GetInputs(ItemScope scope, HashSet<ItemTreeNode> visited)
		{
			visited.Add(this);
			IEnumerable<InputInfo> result = Inputs ?? Enumerable.Empty<InputInfo>();
			if (scope == ItemScope.Recursive && Source != null)
			{
				foreach (ItemTreeNode child in Source.Children ?? new ItemTreeNode[0])
				{
					if (child != null && !visited.Contains(child))
						result = result.Concat(child.GetInputs(scope, visited).ToList());
				}
			}
			return result.ToList();
		}
	}
}
