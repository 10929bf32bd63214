/*
 * Shows a SPIFFS image as a folder node in the project tree. The constructor installs a command
 * target. UpdateFilter is the only place that sets the image node (Source), so Source stays null
 * until a filter update succeeds. The property page (BrowseObject) and the BuildImage command both
 * read Source.Descriptor. The property page also toggles the auto-build and auto-program flags in
 * the project settings and saves the settings after each change.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

class FolderNode2 : FolderNode<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>
{
    public FolderNode2(ArduinoProject project, IProjectAnalyzer<BuildSystemBase> analyzer, ImageFileNode image)
        : base(project, analyzer, image, ExternalProjectImages.ExternalProjectImageIndex.Tree, ExternalProjectImages.ExternalProjectImageIndex.Tree)
    {
        Commands = new FolderCommandTarget(this);
    }

    /// <summary>
    /// The image node that the folder shows (the base keeps it as a plain container).
    /// </summary>
    public new ImageFileNode Source { get; private set; }

    /// <summary>
    /// When the base rejects the key, this returns false and leaves Source unchanged. Otherwise it
    /// stores the key cast to ImageFileNode and accepts it, so a key of any other type leaves
    /// Source null.
    /// </summary>
    public override bool UpdateFilter(object key)
    {
        if (!base.UpdateFilter(key))
            return false;

        Source = key as ImageFileNode;
        return true;
    }

    public override BrowseNode CreateProperties()
    {
        return new PropertyBag(new BrowseObject(this), Label, "Folder Properties");
    }

    public new class BrowseObject : FolderNode<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.BrowseObject
    {
        FolderNode2 _Item;

        public BrowseObject(FolderNode2 item)
            : base(item)
        {
            _Item = item;
        }

        private ImageBuilder.ImageDescriptor Summary => _Item.Source.Descriptor;

        public string ImageFile => Summary.FileName;

        [FormattingException("SPIFFS Partition Offset", null)]
        public string FLASHOffset => Summary.Error?.ToString() ?? string.Format("0x{0:x8}", Summary.Offset);

        [FormattingException("SPIFFS Partition Size", null)]
        public string FLASHSize => Summary.Error?.ToString() ?? string.Format("0x{0:x8}", Summary.Size);

        /// <summary>
        /// When the Build settings are not ArduinoBuildSubsystemSettings, this reads as false and
        /// the setter does nothing. Otherwise each assignment is written to the project settings at
        /// once.
        /// </summary>
        public bool BuildAutomatically
        {
            get
            {
                return (_Item.project.ProjectSettings.Build as ArduinoBuildSubsystemSettings)?.AutoBuildSPIFFSPartition ?? false;
            }
            set
            {
                ArduinoBuildSubsystemSettings settings = _Item.project.ProjectSettings.Build as ArduinoBuildSubsystemSettings;
                if (settings != null)
                {
                    settings.AutoBuildSPIFFSPartition = value;
                    _Item.project.SaveSettings();
                }
            }
        }

        /// <summary>
        /// This mirrors BuildAutomatically but uses the Project settings object and its
        /// AutoProgramSPIFFSPartition flag.
        /// </summary>
        public bool ProgramAutomatically
        {
            get
            {
                return (_Item.project.ProjectSettings.Project as ArduinoProjectSubsystemSettings)?.AutoProgramSPIFFSPartition ?? false;
            }
            set
            {
                ArduinoProjectSubsystemSettings settings = _Item.project.ProjectSettings.Project as ArduinoProjectSubsystemSettings;
                if (settings != null)
                {
                    settings.AutoProgramSPIFFSPartition = value;
                    _Item.project.SaveSettings();
                }
            }
        }
    }

    public class FolderCommandTarget : FolderCommandHandler
    {
        readonly FolderNode2 folder;

        public FolderCommandTarget(FolderNode2 folder)
            : base(folder)
        {
            this.folder = folder;
        }

        public override bool? QueryCommandState(object key)
        {
            if (key is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)key;

                // BuildImage is always reported as enabled on this folder, whatever the state of
                // the image. Every other command is decided by the base handler.
                if (id == ProjectTreeCommand.BuildImage)
                    return true;
            }

            return base.QueryCommandState(key);
        }

        public override void ExecuteCommand(ICommandSource args, object key)
        {
            if (key is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)key;

                // BuildImage passes the current Source descriptor to UpdateSpiffsImage. The return
                // keeps the base handler from also receiving it. The cast throws if the project is
                // not an ArduinoProject.
                if (id == ProjectTreeCommand.BuildImage)
                {
                    ((ArduinoProject)folder.project).UpdateSpiffsImage(folder.Source.Descriptor);
                    return;
                }
            }

            base.ExecuteCommand(args, key);
        }
    }
}
