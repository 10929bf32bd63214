/*
 * Immutable description of one colourable editor item: display name, category, foreground and
 * background roles, fixed colours, font style, tooltip and alias. The full constructor sets every
 * field. The short one is for items that follow their roles and have no fixed colours.
 */
using System.Drawing;

public struct ColorableItem2
{
    public readonly string DisplayName;
    public readonly string Category;
    public readonly ColorRole ForegroundRole;
    public readonly ColorRole BackgroundRole;
    public readonly Color ForegroundColor;
    public readonly Color BackgroundColor;
    public readonly ColorFontStyle Style;
    public readonly string Tooltip;
    public readonly string Alias;

    public ColorableItem2(
    string _name, string _category, ColorRole _enumOfItem, ColorRole _enumOfBack,
    Color _colorOfItem, Color _colorOfBack,
    ColorFontStyle _defaultFlags,
    string _toolTip = null,
    string _alias = null,
    string _whatsThis = null)
    {
        DisplayName = _name;
        Category = _category;
        ForegroundRole = _enumOfItem;
        BackgroundRole = _enumOfBack;
        ForegroundColor = _colorOfItem;
        BackgroundColor = _colorOfBack;
        Style = _defaultFlags;
        Tooltip = _toolTip;
        Alias = _alias;
    }

    public ColorableItem2(string _name, ColorRole _enumOfItem, ColorRole _enumOfBack, string _description = null, string _whatsThis = null)
    {
        // The one name serves as both DisplayName and Category. Color.Empty leaves both colours
        // unset, and the description becomes the Tooltip.
        DisplayName = Category = _name;
        ForegroundRole = _enumOfItem;
        BackgroundRole = _enumOfBack;
        ForegroundColor = Color.Empty;
        BackgroundColor = Color.Empty;
        Style = ColorFontStyle.Normal;
        Tooltip = _description;
        Alias = null;
    }
}
