using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using VisualGDBExtensibility;

/// <summary>
/// Folder node listing platform libraries followed by referenced libraries.
/// </summary>
class LibrariesFolderNode : ProjectSettingsBase<MbedProjectSettings>
{
	public LibrariesFolderNode(BuildSystemBase b, MbedProjectSettings a) : base(b, "Libraries", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, a, true)
	{
        Path2 = new BrowseSettings("mbed:libraries");
        UpdateFilter(a);
		CommandTarget = new LibraryCommands(this);
	}

    protected override string GetItemName(MbedProjectSettings a)
	{
		return "Libraries";
	}

    protected override IEnumerable<IIdentifiable> GetChildren(MbedProjectSettings a)
    {
        // Platform libraries are wrapped as ImplicitLibraryNode, while referenced ones go through
        // CreateLibraryNode.
        var implicit_libraries = a.Platform?.SystemLibraries.EnsureNotNull().Select(x => new ImplicitLibraryNode(x)).Cast<IIdentifiable>().ToArray();
        // Built-in platform libraries always come first, then referenced libraries sorted by
        // lowercased name so ordering ignores case; a null library list yields no referenced
        // entries.
        return implicit_libraries.Concat(BuildContext.LibraryData?.Libraries?.OrderBy(x => x.Definition.Name.ToLower()).Select(x => CreateLibraryNode(x))?.ToArray() ?? new IIdentifiable[0]).ToArray();
    }

    public override bool UpdateFilter(object aa)
    {
        return base.UpdateFilter(aa);
    }

    private LibraryNode CreateLibraryNode(CodeModel2.ItemTreeNode lib)
    {
        return new LibraryNode(BuildContext.Settings, lib);
    }

    private class LibraryCommands : ICommandHandler
    {
        private LibrariesFolderNode owner;
        public LibraryCommands(LibrariesFolderNode a)
        {
            owner = a;
        }
        public object CommandGroupId
        {
            get
            {
                return ProjectTreeCommand.Libraries;
            }
        }
        public void ExecuteCommand(ICommandSource dh, object dg)
        {
            // Commands arrive either as a CommandGroup or as a ProjectTreeCommand; any other value, or any
            // other member of these, is silently ignored.
            if (dg is CommandGroup)
            {
                var mp = (CommandGroup)dg;
                if (mp == CommandGroup.OpenOnline)
                {
                    ((MbedProjectSubsystem)(object)owner.Subsystem).CodeModel.OpenLibrariesOnline();
                    return;
                }
            }
            else if (dg is ProjectTreeCommand)
            {
                var mq = (ProjectTreeCommand)dg;
                if (mq == ProjectTreeCommand.UpdateLibraries)
                {
                    ((MbedProjectSubsystem)(object)owner.Subsystem).CodeModel.UpdateLibraries();
                    return;
                }
            }
        }
        public bool? QueryCommandState(object dg)
        {
            if (dg is CommandGroup)
            {
                var mp = (CommandGroup)dg;
                if (mp == CommandGroup.OpenOnline)
                {
                    return true;
                }
            }
            else if (dg is ProjectTreeCommand)
            {
                var mq = (ProjectTreeCommand)dg;
                if (mq == ProjectTreeCommand.UpdateLibraries)
                {
                    return true;
                }
            }
            // Returning null rather than false leaves the enabled state of unrecognized commands
            // undecided by this handler.
            return (bool?)null;
        }
    }
}
