/*
 * Builds the Libraries folder of an mbed project tree and handles its two menu commands.
 * GetChildren lists placeholders for libraries still loading, then nodes built from the build
 * data's child items. A nested LibraryCommands handler keeps a reference to this folder and goes
 * through it to the project's code model to add a library online or locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using VisualGDBExtensibility;

/// <summary>
/// Tree node that wraps the project's MbedProjectSettings and uses closed and open package-folder
/// icons.
/// </summary>
class LibrariesFolderNode : ProjectSettingsBase<MbedProjectSettings>
{
	public LibrariesFolderNode(BuildSystemBase b, MbedProjectSettings a) : base(b, "Libraries", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, a, true)
	{
        Path2 = new BrowseSettings("mbed:libraries");
        UpdateFilter(a);
		Commands = new LibraryCommands(this);
	}

    /// <summary>
    /// The label is fixed and does not depend on the settings passed in.
    /// </summary>
    protected override string GetItemName(MbedProjectSettings a)
	{
		return "Libraries";
	}

    /// <summary>
    /// With loading names ["b"] and built libraries "Zeta" and "alpha", the order is b, alpha,
    /// Zeta, and the placeholder ID is UniqueID + "/b". If Children is null, only the placeholders
    /// are returned.
    /// </summary>
    protected override IEnumerable<IIdentifiable> GetChildren(MbedProjectSettings a)
    {
        // Libraries that mbed is still adding are shown as loading placeholders (MbedPackageInfo),
        // while the built ones go through CreateLibraryNode.
        var implicit_libraries = a.LoadingLibraries.EnsureNotNull().Select(x => new MbedPackageInfo(x, a.UniqueID + "/" + x)).Cast<IIdentifiable>().ToArray();
        // The loading placeholders always come first, then the built libraries sorted by
        // lowercased name so ordering ignores case.
        return implicit_libraries.Concat(a.BuildData.Children?.Select(x => CreateLibraryNode(x)).OrderBy(x => x.DisplayName.ToLower())?.ToArray() ?? new IIdentifiable[0]).ToArray();
    }

    public override bool UpdateFilter(object aa)
    {
        return base.UpdateFilter(aa);
    }

    /// <summary>
    /// Each library node gets the Context of this folder's own settings object, not of the argument
    /// passed to GetChildren.
    /// </summary>
    private MbedLibraryItem CreateLibraryNode(CodeModel2.ItemTreeNode lib)
    {
        return new MbedLibraryItem(UnderlyingObject.Context, lib);
    }

    private class LibraryCommands : ICommandHandler
    {
        /// <summary>
        /// Used only in ExecuteCommand, to reach the project.
        /// </summary>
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
                    ((MbedProjectSubsystem)(object)owner.project).CodeModel.AddOnlineLibrary();
                    return;
                }
            }
            else if (dg is ProjectTreeCommand)
            {
                var mq = (ProjectTreeCommand)dg;
                if (mq == ProjectTreeCommand.UpdateLibraries)
                {
                    ((MbedProjectSubsystem)(object)owner.project).CodeModel.AddLibrary();
                    return;
                }
            }
        }
        /// <summary>
        /// Matches ExecuteCommand: it returns true for the two commands handled there and null, not
        /// false, for anything else.
        /// </summary>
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
            return null;
        }
    }
}
