/*
 * Shows an imported mbed library as a package node whose children come from its library source,
 * and lets the library be deleted or moved to another version. The backing FileNode is read from
 * the item's metadata. Its reference file decides whether the node is available, what the
 * Reference property shows, and which library name Delete passes to the code model.
 * PackageActionHandler sends the ImportLibrary action to the library version window.
 */
using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

internal partial class MbedPackageNode : ExternalProjectItem, IDeletableNode
{
    public FileNode MbedLibrary => (Item as ImportedLibraryItem).Metadata?.Info as FileNode;

    public MbedPackageNode(MbedProject project, ImportedLibraryItem item) : base(project, item, true, false)
    {
        ImageIndex = ProjectImages.ExternalProjectImageIndex.Package;
        ActionHandler = new PackageActionHandler(project, item);
    }

    protected override BrowseSource[] GetChildItems()
    {
        return new BrowseSource[] { LibrarySourceFactory.Create(Item.Owner, MbedLibrary, Item) }.WhereNotNull().ToArray();
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl((MbedProject)VisualGDBProject, this);
    }

    public override ItemState ItemState
    {
        get
        {
            // A library without a reference file is shown as unavailable.
            if (MbedLibrary?.ReferenceFile == null)
                return ItemState.Unavailable;
            return ItemState.Normal;
        }
    }

    public override void Delete(bool useGitCmd)
    {
        // Delete passes the reference file name without its extension, so foo.lib gives foo, and
        // passes useGitCmd as the flag that makes RemoveLibrary run mbed rm.
        string referenceFile = MbedLibrary?.ReferenceFile;
        if (referenceFile == null)
            throw new Exception("Cannot delete a library");

        ((MbedProject)VisualGDBProject).CodeModel.RemoveLibrary(Path.GetFileNameWithoutExtension(referenceFile), useGitCmd);
    }

    private partial class BrowseObjectImpl : ExternalProjectItem.BrowseObject
    {
        public BrowseObjectImpl(MbedProject project, MbedPackageNode item) : base(project, item)
        {
            _MbedProject = project;
            _MbedItem = item;
        }

        public string ReferenceFile => _MbedItem?.MbedLibrary?.ReferenceFile;
        public string Reference
        {
            get
            {
                try
                {
                    // Reading stays inside the try: a missing reference file gives an empty
                    // string, and a read error gives its message in parentheses.
                    if (ReferenceFile == null)
                        return "";

                    string[] lines = File.ReadAllLines(ReferenceFile);
                    string firstLine = lines?.FirstOrDefault() ?? "";
                    // Only the first line is shown, cut to 1024 characters.
                    if (firstLine.Length > 1024)
                        firstLine = firstLine.Substring(0, 1024);
                    return firstLine;
                }
                catch (Exception ex)
                {
                    return $"({ex.Message})";
                }
            }
        }
    }

    private partial class PackageActionHandler : ExternalProjectItem.ItemActionHandler
    {
        public PackageActionHandler(MbedProject project, ImportedLibraryItem library) : base(project, library, null)
        {
            m_Project = project;
            m_Library = library;
        }

        public override bool? GetEnabledState(object action)
        {
            // ImportLibrary is always enabled here; the FileNode is only checked when the action
            // runs.
            if (action is ChipAction chipAction && chipAction == ChipAction.ImportLibrary)
                return true;
            return base.GetEnabledState(action);
        }

        public override void ExecuteAction(BrowseContext context, object action)
        {
            if (action is ChipAction chipAction && chipAction == ChipAction.ImportLibrary)
            {
                // Opens the version window for the library; metadata that is not a FileNode raises
                // an error instead.
                m_Project.CodeModel.ChangeLibraryVersion(m_Library.Metadata.Info as FileNode ?? throw new Exception("Invalid mbed library"));
                return;
            }
            base.ExecuteAction(context, action);
        }
    }
}
