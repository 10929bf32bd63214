/*
 * Represents a referenced Arduino library in the project tree. Deleting the node asks for
 * confirmation, then calls AddLibraryIncludes with null and the library's source directory. The
 * only delete flag offered is RemoveFromProject. The command target handles EditProperties by
 * passing the underlying library object to EditLibraryProperties. The browse object shows the
 * library's directory, name and whether it has an archive file, reading each one null-safely
 * through the LibraryNode.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

class RemoveIncludesCommand : SourceItemNode, EditableNode
{
    readonly ArduinoProject arduinoProject;

    public RemoveIncludesCommand(ArduinoProject project, LibraryNode library)
        : base(project, library, false, true)
    {
        this.arduinoProject = project;
        // The filter update runs with the library as its key during construction, before the
        // command target is attached.
        UpdateFilter(library);
        Commands = new LibraryCommandTarget(project, library);
    }

    public override DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

    /// <summary>
    /// Removing the library runs the include removal after the user confirms; any failure is
    /// shown in an error dialog rather than thrown.
    /// </summary>
    public override void Delete(bool selectionContainsOtherKinds)
    {
        try
        {
            // Nothing happens unless the user answers Yes. The cast to LibraryNode and the chained
            // Extension.Library lookup can throw, and that exception lands in the catch below.
            if(Dialogs2.AskYesNo("This will remove all #include<> statements for headers from '" + Label + "'. Proceed?"))
            arduinoProject.CodeModelSource.AddLibraryIncludes(null, new string[] { ((LibraryNode)SourceItem).Extension.Library.SourceDirectory });
        }
        catch(Exception ex)
        {
            // Any exception from the dialog, the cast or the include call is shown to the user and
            // not rethrown.
            Dialogs2.ShowError(ex);
        }
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl(project, this);
    }

    class LibraryCommandTarget : SourceItemCommands
    {
        readonly ArduinoProject arduinoProject;
        readonly LibraryNode library;

        public LibraryCommandTarget(ArduinoProject project, LibraryNode library)
            : base(project, library, null)
        {
            this.library = library;
            this.arduinoProject = project;
        }

        public override bool? GetCommandState(object key)
        {
            if (key is CommandGroup)
            {
                CommandGroup group = (CommandGroup)key;

                // EditProperties is always reported as enabled for a library, whatever the state
                // of the library.
                if (group == CommandGroup.EditProperties)
                    return true;
            }

            return base.GetCommandState(key);
        }

        public override void ExecuteCommand(ICommandSource args, object key)
        {
            if (key is CommandGroup)
            {
                CommandGroup group = (CommandGroup)key;

                if (group == CommandGroup.EditProperties)
                {
                    ArduinoProjectHandler commands = arduinoProject.CodeModelSource;
                    ArduinoCodeModel.Library lib = library?.Extension?.Library;

                    // A null anywhere in the library, Extension or Library chain throws here.
                    // Nothing in ExecuteCommand catches it, so the exception reaches the caller.
                    if (lib == null)
                        throw new Exception("Failed to retrieve the original library object");

                    commands.EditLibraryProperties(lib);
                }
            }

            // Nothing returns after EditProperties is handled, so the base handler also receives
            // that command, as well as every other command.
            base.ExecuteCommand(args, key);
        }
    }

    public class BrowseObjectImpl : SourceItemNode.BrowseObject
    {    
        public BrowseObjectImpl(BuildSystemBase project, RemoveIncludesCommand item)
            :base(project, item)
        {

        }

        private FileItem Extension => (owner.SourceItem as LibraryNode)?.Extension;

        public string SourceDirectory => Extension?.Library?.SourceDirectory;

        public string LibraryName => Extension?.Library?.Name;

        /// <summary>
        /// This is true only when the archive file name is non-empty. It is false when any link in
        /// the chain is null.
        /// </summary>
        public bool ProducesArchiveFile => !String.IsNullOrEmpty(Extension?.Library?.ArchiveFile);
    }
}
