/*
 * Builds two image sets for editor suggestions through ExtraImageEnum.Create: one pairs category
 * icon values with bundled bitmap resources, and the other pairs two flag values with overlay
 * bitmaps. Any value without a case gets null instead of an image.
 */
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Editor.Suggestions;

public static class IconCatalog
{
    /// <summary>
    /// Twelve category values each select their own resource, and any other value of the enum falls
    /// to the null arm.
    /// </summary>
    public static ExtraImageEnum SpecialCategoryImages()
    {
        return ExtraImageEnum.Create<SpecialCategoryIcon>(z => FromResource(z switch
        {
            SpecialCategoryIcon.File => CppEngine.Properties.Resources.file16,
            SpecialCategoryIcon.Folder => CppEngine.Properties.Resources.folder16,
            SpecialCategoryIcon.Bulb => CppEngine.Properties.Resources.bulb16,
            SpecialCategoryIcon.Reference => CppEngine.Properties.Resources.reference,
            SpecialCategoryIcon.Warning => CppEngine.Properties.Resources.warn16,
            SpecialCategoryIcon.Snippet => CppEngine.Properties.Resources.snippet16,
            SpecialCategoryIcon.Package => CppEngine.Properties.Resources.package,
            SpecialCategoryIcon.Event => CppEngine.Properties.Resources.event16,
            SpecialCategoryIcon.UpOrange => CppEngine.Properties.Resources.up16orange,
            SpecialCategoryIcon.GreenLED => CppEngine.Properties.Resources.led_green,
            SpecialCategoryIcon.Filter => CppEngine.Properties.Resources.filter16,
            SpecialCategoryIcon.Lock => CppEngine.Properties.Resources.lock16,
            _ => null,
        }));
    }

    /// <summary>
    /// Only a value exactly equal to c or d gets an overlay; every other value yields null.
    /// </summary>
    public static ExtraImageEnum OverlayImages()
    {
        return ExtraImageEnum.Create<EnumFlags>(z => z switch
        {
            EnumFlags.c => CppEngine.Properties.Resources.protected_overlay,
            EnumFlags.d => CppEngine.Properties.Resources.lock_overlay,
            _ => null,
        });
    }

    /// <summary>
    /// Returns the bitmap unchanged, so a null from the default arm reaches the caller as is.
    /// </summary>
    private static Bitmap FromResource(Bitmap bmp)
    {
        return bmp;
    }
}
