using System;

/// <summary>
/// Library node offering to strip header includes from the library's source directory.
/// </summary>
internal class RemoveIncludesNode : f51, ITargetNode
{
    private readonly uf3 Project;

    public RemoveIncludesNode(uf3 project, rm2 extension)
        : base(project, extension, false, true)
    {
        this.Project = project;
        c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(extension);
        CommandHandler = new RemoveIncludesCommandHandler(project, extension);
    }

    public override CheckStatus Kind
    {
        get
        {
            return CheckStatus.c;
        }
    }

    public override void ExecuteAction(bool aOpenInEditor)
    {
        try
        {
            // Asks for confirmation first because the operation rewrites source files; declining
            // changes nothing.
            if (ConfirmDialog.f("This will remove all #include<> statements for headers from '" + c_6 + "'. Proceed?"))
                Project.k.l(null, new string[] { ((rm2)k).a.k.SourceDirectory });
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user rather than propagated.
            ConfirmDialog.q(ex);
        }
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl(x, this);
    }

    private class RemoveIncludesCommandHandler : f51.c
    {
        private readonly rm2 Extension;
        private readonly uf3 Project;

        public RemoveIncludesCommandHandler(uf3 project, rm2 extension)
            : base(project, extension, (ViewItemKind?)null)
        {
            this.Extension = extension;
            this.Project = project;
        }

        public override System.Nullable<bool> c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object aSender)
        {
            if (aSender is OptionKind)
            {
                OptionKind aButton = (OptionKind)aSender;
                // Only the ad option is claimed here; other senders go to the base handler.
                if (aButton == OptionKind.ad)
                    return true;
            }
            return base.c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(aSender);
        }

        public override void e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(ChangeContext args, object aSender)
        {
            if (aSender is OptionKind)
            {
                OptionKind aButton = (OptionKind)aSender;
                if (aButton == OptionKind.ad)
                {
                    var codeModel = Project.k;
                    var library = Extension?.a?.k;
                    // A missing library is reported as an exception instead of passing null to the
                    // code model.
                    if (library == null)
                        throw new Exception("Failed to retrieve the original library object");

                    codeModel.i(library);
                }
            }
            // The base handler still runs after ad is handled, since there is no early return.
            base.e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(args, aSender);
        }
    }

    public class BrowseObjectImpl : f51.BrowseObject
    {
        public BrowseObjectImpl(jb1 project, RemoveIncludesNode item)
            : base(project, item)
        {
        }

        private kc Extension
        {
            get
            {
                // Resolves to null when the item is not an rm2, so every property below yields
                // null or false.
                return (eez.k as rm2)?.a;
            }
        }

        public string SourceDirectory
        {
            get
            {
                return Extension?.k?.SourceDirectory;
            }
        }

        public string LibraryName
        {
            get
            {
                return Extension?.k?.Name;
            }
        }

        public bool ProducesArchiveFile
        {
            get
            {
                // True only when a non-empty archive file name is set.
                return !string.IsNullOrEmpty(Extension?.k?.ArchiveFile);
            }
        }
    }
}
