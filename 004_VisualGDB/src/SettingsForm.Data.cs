/*
 * Supplies icons for settings-tree view models in two ways. KindIconProvider maps a FolderKind to
 * a fixed resource bitmap. VisitableIconProvider wraps a SettingsTreeNode and lets the overlay
 * pick the icon by visiting it.
 */
using CppEngine.Properties;

public class KindIconProvider : BaseViewModel
{
    private readonly FolderKind kind;

    public KindIconProvider(FolderKind kind)
    {
        this.kind = kind;
    }

    public override object Kind { get { return kind; } }

    /// <summary>
    /// Builds a new FixedIcon on each call from the resource matched to the kind; the overlay
    /// argument is not used here.
    /// </summary>
    public override ItemIcon GetIcon(IconOverlay overlay)
    {
        switch (kind)
        {
            case FolderKind.Files: return new FixedIcon(Resources.file16);
            case FolderKind.Folders: return new FixedIcon(Resources.folder16);
            case FolderKind.Hints: return new FixedIcon(Resources.bulb16);
            case FolderKind.LocalStaticProperties: return new FixedIcon(Resources.reference);
            case FolderKind.Warnings: return new FixedIcon(Resources.warn16);
            case FolderKind.Snippets: return new FixedIcon(Resources.snippet16);
            case FolderKind.Packages: return new FixedIcon(Resources.package);
            case FolderKind.Events: return new FixedIcon(Resources.event16);
            case FolderKind.Updates: return new FixedIcon(Resources.up16orange);
            case FolderKind.Status: return new FixedIcon(Resources.led_green);
            case FolderKind.FilterRules: return new FixedIcon(Resources.filter16);
            case FolderKind.VCProjectProperties: return new FixedIcon(Resources.lock16);
            // A kind not listed above gets null, so callers must handle a missing icon.
            default:
                return null;
        }
    }
}

public class VisitableIconProvider : BaseViewModel
{
    private readonly SettingsTreeNode node;

    public VisitableIconProvider(SettingsTreeNode node)
    {
        this.node = node;
    }

    public override object Node { get { return node; } }

    /// <summary>
    /// The overlay decides the icon by visiting this provider; a null overlay, or one that is not
    /// an IIconVisitor, yields null through the null-conditional.
    /// </summary>
    public override ItemIcon GetIcon(IconOverlay overlay)
    {
        return (overlay as IIconVisitor)?.VisitNode(this);
    }
}
