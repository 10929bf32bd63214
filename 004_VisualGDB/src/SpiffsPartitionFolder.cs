using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// Folder node for the flash file-system partition; its properties show the image path, offset,
/// size and the auto build and program settings.
/// </summary>
internal class SpiffsPartitionFolder : iv3<jb1, ImageCatalog.ImageIndex, pg2>
{
    private ni3 Partition;

    public SpiffsPartitionFolder(uf3 c, a01<jb1> b, ni3 a)
        : base(c, b, a, ImageCatalog.ImageIndex.Tree, ImageCatalog.ImageIndex.Tree)
    {
        CommandHandler = new PartitionCommandHandler(this);
    }

    public override bool c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object args)
    {
        if (!base.c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(args))
            return false;

        // Partition is set only after the base accepts the item; it is null when the item is not
        // an ni3, and members that read it would then fail.
        Partition = (args as ni3);
        return true;
    }

    public override zg1 CreateProperties()
    {
        return new tr(new BrowseObject(this), c_6, "Folder Properties");
    }

    public class PartitionCommandHandler : iv3<jb1, ImageCatalog.ImageIndex, pg2>.asp
    {
        private readonly SpiffsPartitionFolder Folder;

        public PartitionCommandHandler(SpiffsPartitionFolder a)
            : base(a)
        {
            this.Folder = a;
        }

        public override System.Nullable<bool> c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object aSender)
        {
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                // Only the z button is claimed here; other buttons go to the base handler.
                if (aButton == ViewItemKind.z)
                    return true;
            }
            return base.c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(aSender);
        }

        public override void e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(ChangeContext args, object aSender)
        {
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                if (aButton == ViewItemKind.z)
                {
                    ((uf3)Folder.x).g1(Folder.Partition.a);
                    return;
                }
            }
            base.e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(args, aSender);
        }
    }

    public class BrowseObject : iv3<jb1, ImageCatalog.ImageIndex, pg2>.BrowseObject
    {
        private readonly SpiffsPartitionFolder _Item;

        public BrowseObject(SpiffsPartitionFolder item)
            : base(item)
        {
            _Item = item;
        }

        private r04.u Summary
        {
            get
            {
                return _Item.Partition.a;
            }
        }

        public string ImageFile
        {
            get
            {
                return Summary.d;
            }
        }

        [vx("SPIFFS Partition Offset", null)]
        public string FLASHOffset
        {
            get
            {
                // When f is set it is shown for both offset and size; otherwise the number is
                // shown as eight hex digits, for example 0x00300000 for 3145728.
                return Summary.f?.ToString() ?? String.Format("0x{0:x8}", Summary.c);
            }
        }

        [vx("SPIFFS Partition Size", null)]
        public string FLASHSize
        {
            get
            {
                return Summary.f?.ToString() ?? String.Format("0x{0:x8}", Summary.i);
            }
        }

        public bool BuildAutomatically
        {
            get
            {
                // Reads false when the build settings are not Arduino build settings.
                return (((ProjectContext)_Item.x).e1.h as ArduinoBuildSubsystemSettings)?.AutoBuildSPIFFSPartition ?? false;
            }
            set
            {
                var bss = (((ProjectContext)_Item.x).e1.h as ArduinoBuildSubsystemSettings);
                // The setter does nothing when the settings are of another type; otherwise it
                // saves the change through h.
                if (bss != null)
                {
                    bss.AutoBuildSPIFFSPartition = value;
                    _Item.x.h();
                }
            }
        }

        public bool ProgramAutomatically
        {
            get
            {
                // Unlike the build flag, this one lives in the project settings, not the build
                // settings.
                return (((ProjectContext)_Item.x).e1.i as ArduinoProjectSubsystemSettings)?.AutoProgramSPIFFSPartition ?? false;
            }
            set
            {
                var bss = (((ProjectContext)_Item.x).e1.i as ArduinoProjectSubsystemSettings);
                if (bss != null)
                {
                    bss.AutoProgramSPIFFSPartition = value;
                    _Item.x.h();
                }
            }
        }
    }
}
