/*
 * Defines tree nodes for mbed libraries and for packages that are still loading. A library node
 * gets its LibrarySource from the attached item and shows the library's dependencies. It allows
 * deletion only when the library has a reference file, and it passes removals and version changes
 * to the project's code model. Its browse object shows the reference file and that file's first
 * line.
 */
using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

class MbedLibraryNode : SourceItemNode, EditableNode
{
	public LibrarySource Library
	{
		get
		{
			return (base.SourceItem as MbedLibraryItem).Node?.Source as LibrarySource;
		}
	}

	public MbedLibraryNode(MbedProjectSubsystem subsystem, MbedLibraryItem item)
		: base(subsystem, item, true, false)
	{
		IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Package;
		Commands = new LibraryNodeProperties(subsystem, item);
	}

	protected override IIdentifiable[] GetExtraNodes()
	{
		return new IIdentifiable[]
		{
			LibraryDependencyNodes.Create(base.SourceItem.Context, Library, base.SourceItem)
		}.WhereNotNull().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		return new BrowseObjectImpl((MbedProjectSubsystem)project, this);
	}

	public override DeleteFlags GetSupportedDeleteFlags()
	{
		// Only libraries backed by a reference file can be removed. Libraries without one stay.
		if (Library?.ReferenceFile == null)
			return DeleteFlags.None;

		return (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
	}

	public override void Delete(bool deleteFiles)
	{
		// The library name passed on is the reference file name without its extension, e.g.
		// 'mbed-os.lib' becomes 'mbed-os'.
		string referenceFile = Library?.ReferenceFile;
		if (referenceFile == null)
			throw new Exception("Cannot delete a library");

		((MbedProjectSubsystem)project).CodeModel.RemoveLibrary(Path.GetFileNameWithoutExtension(referenceFile), deleteFiles);
	}

	private class BrowseObjectImpl : SourceItemNode.BrowseObject
	{
		private readonly MbedProjectSubsystem _MbedProject;
		private readonly MbedLibraryNode _MbedItem;

		public BrowseObjectImpl(MbedProjectSubsystem project, MbedLibraryNode item)
			: base(project, item)
		{
			_MbedProject = project;
			_MbedItem = item;
		}

		public string ReferenceFile
		{
			get
			{
				return _MbedItem?.Library?.ReferenceFile;
			}
		}

		/// <summary>
		/// Returns the first line of the reference file, cut to 1024 characters. No reference file
		/// gives an empty string, and a read error gives the error message in parentheses instead
		/// of an exception.
		/// </summary>
		public string Reference
		{
			get
			{
				try
				{
					if (ReferenceFile == null)
						return "";

					string firstLine = File.ReadAllLines(ReferenceFile)?.FirstOrDefault() ?? "";
					if (firstLine.Length > 1024)
						firstLine = firstLine.Substring(0, 1024);

					return firstLine;
				}
				catch (Exception ex)
				{
					return "(" + ex.Message + ")";
				}
			}
		}
	}

	private class LibraryNodeProperties : SourceItemNode.SourceItemCommands
	{
		private readonly MbedProjectSubsystem m_Subsystem;
		private readonly MbedLibraryItem m_Item;

		public LibraryNodeProperties(MbedProjectSubsystem subsystem, MbedLibraryItem item)
			: base(subsystem, item, default(ProjectTreeCommand?))
		{
			m_Subsystem = subsystem;
			m_Item = item;
		}

		/// <summary>
		/// ChangeLibraryVersion is always enabled on library nodes; other commands fall back to the
		/// base class.
		/// </summary>
		public override bool? GetCommandState(object command)
		{
			if (command is ProjectTreeCommand id && id == ProjectTreeCommand.ChangeLibraryVersion)
				return true;

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is ProjectTreeCommand id && id == ProjectTreeCommand.ChangeLibraryVersion)
			{
				// Throws if the item's source is not a LibrarySource.
				m_Subsystem.CodeModel.UpdateLibraryVersion(m_Item.Node.Source as LibrarySource ?? throw new Exception("Invalid mbed library"));
				return;
			}

			base.ExecuteCommand(args, command);
		}
	}
}

/// <summary>
/// Placeholder node for a package, keyed by the package's unique ID and labelled '&lt;name&gt;
/// (loading...)'.
/// </summary>
class MbedLoadingNode : EmbeddedTreeNode
{
	public MbedLoadingNode(MbedProjectSubsystem subsystem, MbedPackageInfo package)
		: base(subsystem, false)
	{
		Path2 = new BrowseSettings(package.UniqueID);
		ShortName = package.Name + " (loading...)";
		IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Package;
	}

	/// <summary>
	/// Never matches any item.
	/// </summary>
	public override bool UpdateFilter(object item)
	{
		return false;
	}
}
