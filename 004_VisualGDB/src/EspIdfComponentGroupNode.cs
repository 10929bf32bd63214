/*
 * Groups ESP-IDF components or targets in the project tree; the icons and the group name depend on
 * whether the data's type is OtherTarget. The children are the data's source files followed by its
 * targets, leaving out any target the controller marks hidden. FolderCommandHandler allows adding
 * new C or C++ files only in custom components, and adding existing files in any group; it passes
 * both to the CMake project controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

partial class EspIdfComponentGroupNode : CMakeProjectGroupedReferenceGroup<ESPIDFLeafConfiguration>
{
	public EspIdfComponentGroupNode(ProjectContext engine, ESPIDFLeafConfiguration dbn) : base(engine, dbn.Name, dbn.Type == TargetType.OtherTarget ? CMakeImageIndex.EspressifGroupOfTargets : CMakeImageIndex.EspressifGroupOfComponents, (dbn.Type == TargetType.OtherTarget) ? CMakeImageIndex.EspressifGroupOfTargetsExpanded : CMakeImageIndex.EspressifGroupOfComponentsExpanded, dbn)
	{
		// The settings are built from the data's UniqueID.
		Settings = new NullSettings(dbn.UniqueID);
		this.CommandHandler = new FolderCommandHandler(this);
	}

	protected override string GetGroupName(ESPIDFLeafConfiguration data)
	{
		if (data.Type != TargetType.OtherTarget)
			return "Components";
		else
			return "Targets";
	}

	protected override IEnumerable<TreeItem> GetChildren(ESPIDFLeafConfiguration group)
	{
		// EnsureNotNull makes a null source file list yield no file entries instead of throwing.
		return group.SourceFiles.EnsureNotNull().Select<string, TreeItem>(f => new SourceFileReferenceEntry(f))
			.Concat(group.Targets.Where(IsVisibleTarget).Cast<TreeItem>());
	}

	public override bool TrySetTarget(object a)
	{
		return base.TrySetTarget(a);
	}

	bool IsVisibleTarget(BuildTarget folder)
	{
		// A target for which the controller returns no info counts as visible; only an explicit
		// IsHidden of true hides it.
		return Host.ProjectController.GetTargetInfo(folder)?.IsHidden != true;
	}

	private partial class FolderCommandHandler : CommandBase
	{
		public FolderCommandHandler(EspIdfComponentGroupNode a)
		{
			m_Group = a;
		}

		public object CommandKey { get { return CommandId.AddItem; } }

		public void Execute(ICommandSource a, object c)
		{
			if(c is CompileUnitKind)
			{
				CompileUnitKind kind = (CompileUnitKind)c;
				if (kind == CompileUnitKind.CSource || kind == CompileUnitKind.CppSource)
				{
					(m_Group.Host.ProjectController as CMakeProjectController)?.AddItem(kind == CompileUnitKind.CSource ? CMakeProjectController.AddItemKind.NewCFile : CMakeProjectController.AddItemKind.NewCppFile);
					// Returns once handled; other compile-unit kinds fall through and do nothing.
					return;
				}
			}
			else if(c is CommandId)
			{
				if ((CommandId)c == CommandId.AddExistingItem)
					(m_Group.Host.ProjectController as CMakeProjectController)?.AddItem(CMakeProjectController.AddItemKind.ExistingFile);
			}
		}

		public Nullable<bool> CanExecute(object a)
		{
			if (a is CompileUnitKind)
			{
				CompileUnitKind kind = (CompileUnitKind)a;
				if (kind == CompileUnitKind.CSource || kind == CompileUnitKind.CppSource)
				{
					// New source files are allowed only in custom components; other component
					// types get false, while commands this handler does not decide get null.
					if (m_Group.Data.Type == TargetType.CustomComponent)
						return new Nullable<bool>(true);
					else
						return new Nullable<bool>(false);
				}
			}
			else if (a is CommandId)
			{
				if ((CommandId)a == CommandId.AddExistingItem)
					return new Nullable<bool>(true);
			}
			return null;
		}
	}
}
