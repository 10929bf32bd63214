/*
 * Wraps a WinForms ImageList of language-service icons so that symbol types, category icons and
 * extra enum values can be resolved to list indexes, bitmaps or encoded bytes. The constructor
 * mirrors each original image as an ImageEntry at its own index and appends images from extra
 * enums after them. It registers lookup callbacks with the shared icon library, then checks the
 * editor theme and, on a dark background, keeps a themed copy of the whole image strip.
 * ImageKeyMapper supplies indexes by combining an image kind with a display style. Entries without
 * a stored image cut a fresh bitmap from the themed strip, or fall back to the plain list, each
 * time they are read.
 */
using System;
using MeldeTia.Tools;

internal class ImageListAdapter : CppProjectEngine.Interfaces.ILanguageServiceImageList
{
    /// <summary>
    /// The whole themed strip, taken from the first image of a themed copy of the list. It stays
    /// null on light backgrounds or when the shell lacks IVsUIShell5, and GetImage then serves
    /// plain list images.
    /// </summary>
    private System.Drawing.Bitmap themedBitmap;
    /// <summary>
    /// Number of images the list held before extras were appended. Entries below this index have no
    /// stored image; indexes from it upward belong to extra enums.
    /// </summary>
    private readonly int baseImageCount;
    private readonly System.Windows.Forms.ImageList imageList;
    private readonly Dravidor.GUI.Portable.Services.PortableGUIService guiService;
    [System.Runtime.InteropServices.DllImport("comctl32.dll")]
    public static extern bool ImageList_Destroy(System.IntPtr handle);
    [System.Runtime.InteropServices.DllImport("comctl32.dll")]
    public static extern bool ImageList_GetImageInfo(System.IntPtr himl, int i, ImageInfo pImageInfo);
    /// <summary>
    /// Maps each extra enum value to its entry for FindEntry. A value seen twice keeps its last
    /// entry, although every copy is still appended to the list.
    /// </summary>
    private System.Collections.Generic.Dictionary<object, ImageListAdapter.ImageEntry> imagesByKey = new System.Collections.Generic.Dictionary<object, ImageListAdapter.ImageEntry>();
    /// <summary>
    /// A position in this list equals the image's index in imageList, because each extra image is
    /// added to both at the same step.
    /// </summary>
    private System.Collections.Generic.List<ImageListAdapter.ImageEntry> images = new System.Collections.Generic.List<ImageListAdapter.ImageEntry>();
    public ImageListAdapter(System.Windows.Forms.ImageList ilist, ExtraImageSource resolver, Microsoft.VisualStudio.Shell.Interop.IVsUIShell shell)
    {
        imageList = ilist;
        guiService = AppHost.GUIService;
        baseImageCount = ilist.Images.Count;
        // Original images get entries with no stored image, so reading them goes through GetImage
        // and can pick up the themed version.
        for (int i = 0; i < baseImageCount; i++)
            images.Add(new ImageEntry(this, i));
        guiService.IconLibrary.RegisterHardcodedEnum<ZalmeZa.Tools.GeneralizedSymbolType>(GetSymbolImageBytes, 16);
        guiService.IconLibrary.RegisterHardcodedEnum<ZalmeZa.Editor.Suggestions.SpecialCategoryIcon>(GetCategoryImageBytes, 16);
        foreach (ExtraImageEnum en in resolver.ExtraImageEnumsForImageList.EnsureNotNull())
        {
            if (en.EnumType != null)
            {
                // Per-enum map captured by the callback registered below, so each registered enum
                // resolves only its own values.
                var keyToEntry = new System.Collections.Generic.Dictionary<object, ImageEntry>();
                foreach (object val in System.Enum.GetValues(en.EnumType))
                {
                    System.Drawing.Image img = en.GetImage(val);
                    if (img != null)
                    {
                        // The new entry's index is images.Count before the add, which is also the
                        // position the image takes in imageList.
                        var entry = new ImageListAdapter.ImageEntry(this, images.Count, img);
                        keyToEntry[val] = entry;
                        images.Add(entry);
                        imagesByKey[val] = entry;
                        imageList.Images.Add(entry.Image);
                    }
                }

                // Enums whose values produced no image are not registered with the icon library at
                // all.
                if (keyToEntry.Count > 0)
                    guiService.IconLibrary.RegisterHardcodedEnum(en.EnumType, key =>
                    {
                        var entry = keyToEntry.GetOrDefault(key);
                        if (entry == null)
                            return null;
                        var img = entry.Image;
                        if (img == null)
                            return null;

                        return Dravidor.GUI.WPF.WPFTools.ToByteArray(img);
                    }, 16);
            }
        }

        // Runs after the extras are appended, so the themed strip is made from the full list,
        // extras included.
        LoadThemedImages(shell);
    }
    public System.IntPtr RawHandle => imageList.Handle;

    private void LoadThemedImages(Microsoft.VisualStudio.Shell.Interop.IVsUIShell shell)
    {
        if (shell is Microsoft.VisualStudio.Shell.Interop.IVsUIShell5 sh5)
        {
            var background = VisualStudioColorProvider.ReadThemedColor(sh5, new System.Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}"), "ComboBoxBackground", true);
            // Mean of the three channels scaled to 0..1; a value below 0.5 counts as dark.
            // Example: a background of (37, 37, 38) gives 112 / 765 ≈ 0.15, so the themed strip is
            // built, while (245, 245, 245) gives 0.96 and nothing changes.
            if ((background.R + background.G + background.B) / (3 * 255.0) < 0.5)
            {
                var themedImageList = sh5.CreateThemedImageList(imageList.Handle, (uint)0);
                try
                {
                    var info = new ImageInfo();
                    // Image 0 of the themed list yields the bitmap that backs the strip. The
                    // themed list itself is destroyed in the finally block, whether or not this
                    // succeeds.
                    if (ImageList_GetImageInfo(themedImageList, 0, info))
                        themedBitmap = System.Drawing.Image.FromHbitmap(info.HbmImage);
                }
                finally
                {
                    ImageList_Destroy(themedImageList);
                }
            }
        }
    }
    /// <summary>
    /// Resolves a selection to an entry. Symbol types and category icons become an index through
    /// ImageKeyMapper with the requested style, while an empty selection or an unknown value gives
    /// null. Only the Focused and Selected styles change the slot; any other Alternate uses
    /// Default.
    /// </summary>
    private ImageEntry FindEntry(EnumSelection reference)
    {
        if (!reference.HasValue)
            return null;
        ImageKeyMapper.ImageCategory category = ImageKeyMapper.ImageCategory.Default;
        switch (reference.Alternate)
        {
            case ImageStyle style when style == ImageStyle.Focused: category = ImageKeyMapper.ImageCategory.Focused; break;
            case ImageStyle style when style == ImageStyle.Selected: category = ImageKeyMapper.ImageCategory.Selected; break;
        }
        switch (reference.Value)
        {
            case ZalmeZa.Tools.GeneralizedSymbolType symbolType: return images.TryGet(ImageKeyMapper.GetSymbolImageIndex(symbolType, category));
            case ZalmeZa.Editor.Suggestions.SpecialCategoryIcon kind: return images.TryGet(ImageKeyMapper.GetCategoryImageIndex(kind, category));
            // Keys that are neither symbol types nor category icons are looked up among the extra images
            // registered in the constructor.
            case object key when key != null && imagesByKey.TryGetValue(key, out ImageEntry entry): return entry;
        }
        return null;
    }
    public int GetIndexOfKnownImage(EnumSelection reference)
    {
        // Gives -1 when FindEntry finds no entry.
        return (FindEntry(reference)?.Index).GetValueOrDefault(-1);
    }
    /// <summary>
    /// Slices image i out of the themed strip when one exists, otherwise returns the list's own
    /// image. A failed slice is swallowed and also falls back to the list image.
    /// </summary>
    private System.Drawing.Image GetImage(int i, bool clone)
    {
        try
        {
            System.Drawing.Size size = imageList.ImageSize;
            // Any index past the end of the strip always falls back to the plain list image.
            if (clone && themedBitmap != null && i >= 0 && (i + 1) * size.Width <= themedBitmap.Height)
            {
                // Images are stacked vertically in the strip, each size.Width tall, so image i
                // starts at Y = i * size.Width. Example: with 16x16 images and a 400-pixel strip,
                // i = 24 uses rows 384–399, and i = 25 fails the bound check.
                System.Drawing.Bitmap bitmap = themedBitmap.Clone(new System.Drawing.Rectangle(0, i * size.Width, size.Width, size.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // The pixel at column 0, row size.Width - 1 of the slice is taken as the
                // background color and made transparent.
                bitmap.MakeTransparent(bitmap.GetPixel(0, size.Width - 1));
                return bitmap;
            }
        }
        catch { }

        return imageList.Images[i];
    }
    class ImageEntry
    {
        private readonly ImageListAdapter owner;
        public readonly int Index;
        private System.Drawing.Image image;

        /// <summary>
        /// Extra entries return their stored image. Original entries build a new image on each read
        /// through the owner, since both the slice and the WinForms list indexer produce a fresh
        /// bitmap.
        /// </summary>
        public System.Drawing.Image Image => image ?? owner.GetImage(Index, true);

        public ImageEntry(ImageListAdapter resolver, int i, System.Drawing.Image img = null)
        {
            owner = resolver;
            Index = i;
            image = img;
        }
    }

    /// <summary>
    /// Copies only the appended extra images, in index order, so a target that already holds the
    /// original images gets the same indexing as this list.
    /// </summary>
    internal void AddExtraImages(System.Windows.Forms.ImageList target)
    {
        for (int i = baseImageCount; i < images.Count; i++)
            target.Images.Add(images[i].Image);
    }

    public System.Drawing.Image ToWinformsBitmap(SymbolKind kind)
    {
        // Uses the Default slot of the token kind's block.
        return images.TryGet(ImageKeyMapper.GetTokenImageIndex(kind, ImageKeyMapper.ImageCategory.Default))?.Image;
    }

    public System.Drawing.Image ToWinformsBitmap(EnumSelection reference)
    {
        return FindEntry(reference)?.Image;
    }
    
    /// <summary>
    /// Callback registered for GeneralizedSymbolType. It encodes the Default-style image for the
    /// symbol type, or returns null when the type has no entry or image.
    /// </summary>
    private byte[] GetSymbolImageBytes(ZalmeZa.Tools.GeneralizedSymbolType symbolType)
    {
        var index = ImageKeyMapper.GetSymbolImageIndex(symbolType, ImageKeyMapper.ImageCategory.Default);
        var item = images.TryGet(index);
        if (item == null)
            return null;
        var img = item.Image;
        if (img == null)
            return null;

        try
        {
            return Dravidor.GUI.WPF.WPFTools.ToByteArray(img);
        }
        finally
        {
            // Images of original entries were built just for this call and are disposed here.
            // Extra entries hand out their stored image, which must stay alive for later reads.
            if (item.Index < baseImageCount)
                img.Dispose();
        }
    }

    /// <summary>
    /// Same steps as GetSymbolImageBytes, but for category icons.
    /// </summary>
    private byte[] GetCategoryImageBytes(ZalmeZa.Editor.Suggestions.SpecialCategoryIcon kind)
    {
        var index = ImageKeyMapper.GetCategoryImageIndex(kind, ImageKeyMapper.ImageCategory.Default);
        var item = images.TryGet(index);
        if (item == null)
            return null;
        var img = item.Image;
        if (img == null)
            return null;

        try
        {
            return Dravidor.GUI.WPF.WPFTools.ToByteArray(img);
        }
        finally
        {
            if (item.Index < baseImageCount)
                img.Dispose();
        }
    }
}
/// <summary>
/// Sequential layout lets this class be passed to ImageList_GetImageInfo as the native image-info
/// record. Because it is a class, it goes by reference, and the call fills HbmImage, which
/// LoadThemedImages reads.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public class ImageInfo
{
    public System.IntPtr HbmImage = System.IntPtr.Zero;
    public System.IntPtr HbmMask = System.IntPtr.Zero;
    public int Unused1;
    public int Unused2;
    public int ImageLeft;
    public int ImageTop;
    public int ImageBottom;
    public int ImageRight;
}
/// <summary>
/// Turns symbol kinds and display styles into image-list indexes as kind * 6 + category. A kind
/// that maps to -1 has no image and yields -1 whatever the style.
/// </summary>
internal static class ImageKeyMapper
{
    public enum ImageCategory
    {
        Default = 0,
        Hover = 1,
        Pressed = 2,
        Selected = 3,
        Focused = 4,
        Disabled = 5,
        Checked = 6,
    }
    public enum ImageKind
    {
        Class = 0,
        Enum = 1,
        Variable = 2,
        Delegate2 = 3,
        Constructor = 4,
        Interface = 5,
        Operator = 6,
        Method = 7,
        Parameter = 8,
        Namespace = 9,
        Constant = 10,
        Macro = 11,
        Field = 12,
        Label = 13,
        None = 14,
        Event = 15,
        Typedef = 16,
        Union = 17,
        Module = 18,
        Function = 19,
        Struct = 20,
        Template = 21,
        Keyword = 22,
        Property = 23,
        Sentinel = 24,
        Package = 25,
    }

    /// <summary>
    /// Only None and Package have icons; every other category maps to -1.
    /// </summary>
    private static ImageKind MapCategory(ZalmeZa.Editor.Suggestions.SpecialCategoryIcon value)
    {
        switch (value)
        {
            case ZalmeZa.Editor.Suggestions.SpecialCategoryIcon.None: return ImageKind.None;
            case ZalmeZa.Editor.Suggestions.SpecialCategoryIcon.Package: return ImageKind.Package;
            default: return (ImageKind)(-1);
        }
    }

    /// <summary>
    /// Macros, typedefs, templates, function arguments and labels, as well as any unlisted type,
    /// map to -1 and so get no image index.
    /// </summary>
    private static ImageKind MapSymbolType(ZalmeZa.Tools.GeneralizedSymbolType symbolType)
    {
        ImageKind kind;
        switch (symbolType)
        {
            case ZalmeZa.Tools.GeneralizedSymbolType.Function: kind = ImageKind.Function; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Method: kind = ImageKind.Method; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Property: kind = ImageKind.Property; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.LocalVariable: kind = ImageKind.Property; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Field: kind = ImageKind.Field; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Type: kind = ImageKind.Class; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Struct: kind = ImageKind.Struct; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Enum: kind = ImageKind.Enum; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Event: kind = ImageKind.Event; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Unknown: kind = ImageKind.None; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Namespace: kind = ImageKind.Namespace; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.PreprocessorMacro: kind = (ImageKind)(-1); break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Typedef: kind = (ImageKind)(-1); break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Template: kind = (ImageKind)(-1); break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Keyword: kind = ImageKind.None; break;
            case ZalmeZa.Tools.GeneralizedSymbolType.FunctionArgument: kind = (ImageKind)(-1); break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Label: kind = (ImageKind)(-1); break;
            case ZalmeZa.Tools.GeneralizedSymbolType.Interface: kind = ImageKind.Interface; break;
            default: kind = (ImageKind)(-1); break;
        }
        return kind;
    }

    /// <summary>
    /// Groups many token kinds onto a few images: all variable-like kinds share Field, all property
    /// variants share Property, and class-like kinds, typedefs included, share Class.
    /// </summary>
    private static ImageKind MapReferenceGroup(SymbolKind group)
    {
        switch (group)
        {
            case SymbolKind.Constructor: return ImageKind.Constructor;
            case SymbolKind.Method: return ImageKind.Method;
            case SymbolKind.MethodDeclaration: return ImageKind.Method;
            case SymbolKind.Function: return ImageKind.Function;
            case SymbolKind.FunctionDeclaration: return ImageKind.Function;
            case SymbolKind.Field: return ImageKind.Field;
            case SymbolKind.StaticField: return ImageKind.Field;
            case SymbolKind.Variable: return ImageKind.Field;
            case SymbolKind.GlobalVariable: return ImageKind.Field;
            case SymbolKind.LocalVariable: return ImageKind.Field;
            case SymbolKind.Parameter: return ImageKind.Field;
            case SymbolKind.MemberVariable: return ImageKind.Field;
            case SymbolKind.StaticVariable: return ImageKind.Field;
            case SymbolKind.EnumValue: return ImageKind.Field;
            case SymbolKind.Constant: return ImageKind.Field;
            case SymbolKind.Property: return ImageKind.Property;
            case SymbolKind.PropertyGetter: return ImageKind.Property;
            case SymbolKind.PropertySetter: return ImageKind.Property;
            case SymbolKind.IndexedProperty: return ImageKind.Property;
            case SymbolKind.StaticProperty: return ImageKind.Property;
            case SymbolKind.AutoProperty: return ImageKind.Property;
            case SymbolKind.ReadOnlyProperty: return ImageKind.Property;
            case SymbolKind.WriteOnlyProperty: return ImageKind.Property;
            case SymbolKind.Namespace: return ImageKind.Namespace;
            case SymbolKind.Event: return ImageKind.Event;
            case SymbolKind.Class: return ImageKind.Class;
            case SymbolKind.ClassTemplate: return ImageKind.Class;
            case SymbolKind.Typedef: return ImageKind.Class;
            case SymbolKind.BaseClass: return ImageKind.Class;
            case SymbolKind.Struct: return ImageKind.Struct;
            default: return (ImageKind)(-1);
        }
    }

    public static int GetTokenImageIndex(SymbolKind group, ImageKeyMapper.ImageCategory category = ImageKeyMapper.ImageCategory.Default)
    {
        int index = (int)MapReferenceGroup(group);
        if (index < 0)
            return -1;

        // Example: SymbolKind.Method maps to Method (7), and with Selected (3) the index is 7 * 6
        // + 3 = 45.
        return index * 6 + (int)category;
    }

    public static int GetSymbolImageIndex(ZalmeZa.Tools.GeneralizedSymbolType symbolType, ImageKeyMapper.ImageCategory category = ImageKeyMapper.ImageCategory.Default)
    {
        int index = (int)MapSymbolType(symbolType);
        if (index < 0)
            return -1;

        return index * 6 + (int)category;
    }

    public static int GetCategoryImageIndex(ZalmeZa.Editor.Suggestions.SpecialCategoryIcon value, ImageKeyMapper.ImageCategory category = ImageKeyMapper.ImageCategory.Default)
    {
        int index = (int)MapCategory(value);
        if (index < 0)
            return -1;

        // Example: Package (25) at Default gives 150, and None (14) gives 84.
        return index * 6 + (int)category;
    }

    /// <summary>
    /// Picks the style slot from the theme instead of a display state: high contrast reads the
    /// Focused slot, dark reads the Selected slot, and light or any other mode reads Default.
    /// Example: Class (0) under Dark gives 0 * 6 + 3 = 3.
    /// </summary>
    public static int GetTokenThemedIndex(SymbolKind group, ThemeMode mode)
    {
        int index = (int)MapReferenceGroup(group);
        if (index < 0)
            return -1;

        ImageKeyMapper.ImageCategory category;
        switch (mode)
        {
            case ThemeMode.HighContrast: category = ImageKeyMapper.ImageCategory.Focused; break;
            case ThemeMode.Dark: category = ImageKeyMapper.ImageCategory.Selected; break;
            case ThemeMode.Light:
            default: category = ImageKeyMapper.ImageCategory.Default; break;
        }

        return index * 6 + (int)category;
    }
}
