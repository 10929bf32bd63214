/*
 * Presents one WinForms ImageList to the language service and to a shared icon library. Entries
 * for images already in the list fetch their picture when read. Images produced by extra enum
 * factories are appended both to the entry list and to the ImageList, so an entry's Index stays
 * its position in that list. Symbol, item and extra enum values are turned into entries through
 * ImageIndexMap, which lays images out in consecutive groups of six states per ImageKind. The same
 * lookups back the byte providers registered with the icon library.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF;
using ZalmeZa.Tools;

class ImageListAdapter : ILanguageServiceImageList
{
	Bitmap _Strip;
	/// <summary>
	/// Number of images the list held at construction; entries from this index up were added by the
	/// constructor.
	/// </summary>
	readonly int _BuiltinImageCount;
	readonly ImageList _ImageList;
	readonly PortableGUIService _GUIService;

	[DllImport("comctl32.dll", EntryPoint = "ImageList_Destroy")]
	public static extern bool ImageList_Destroy(IntPtr handle);

	[DllImport("comctl32.dll", EntryPoint = "ImageList_GetImageInfo")]
	public static extern bool ImageList_GetImageInfo(IntPtr handle, int index, ImageListInfo info);

	/// <summary>
	/// Keyed by boxed enum values; boxed enums compare by type as well as value, so equal numbers
	/// from different enums stay distinct.
	/// </summary>
	Dictionary<object, ImageEntry> _ExtraImages = new Dictionary<object, ImageEntry>();
	List<ImageEntry> _Images = new List<ImageEntry>();

	public ImageListAdapter(ImageList imageList, ParseCanceller owner, IVsUIShell shell)
	{
		_ImageList = imageList;
		_GUIService = ExtensionHost.t2();
		_BuiltinImageCount = imageList.Images.Count;
		// Built-in entries store no picture, so each later Picture read goes through LoadImage.
		for (int i = 0; i < _BuiltinImageCount; i++)
			_Images.Add(new ImageEntry(this, i, null));

		_GUIService.IconLibrary.RegisterHardcodedEnum<GeneralizedSymbolType>(GetSymbolImageBytes, 16);
		_GUIService.IconLibrary.RegisterHardcodedEnum<h51>(GetKindImageBytes, 16);

		foreach (pa5 extraEnum in owner.ExtraImageEnumsForImageList.EnsureNotNull())
		{
			// Extra enum descriptors whose b is null are skipped.
			if (extraEnum.b == null)
				continue;

			var images = new Dictionary<object, ImageEntry>();
			foreach (object value in Enum.GetValues(extraEnum.b))
			{
				Image image = ((Func<object, Image>)extraEnum.a)(value);
				if (image != null)
				{
					// The new entry's index is the current count, and the image joins the
					// ImageList in the same step, keeping entry index equal to list position.
					var entry = new ImageEntry(this, _Images.Count, image);
					images[value] = entry;
					_Images.Add(entry);
					_ExtraImages[value] = entry;
					_ImageList.Images.Add(entry.Picture);
				}
			}

			// A provider is registered for this enum only when at least one of its values produced
			// an image; the closure looks values up in this enum's own map.
			if (images.Count > 0)
			{
				_GUIService.IconLibrary.RegisterHardcodedEnum(extraEnum.b, (object value) =>
				{
					var entry = images.GetOrDefault(value);
					if (entry == null)
						return null;
					Image picture = entry.Picture;
					if (picture == null)
						return null;
					return WPFTools.ToByteArray(picture);
				}, 16);
			}
		}

		InitializeShellImages(shell);
	}

	public IntPtr RawHandle => _ImageList.Handle;

	void InitializeShellImages(IVsUIShell shell)
	{
	}

	ImageEntry FindEntry(ImageKind kind)
	{
		// Returns null at once when kind.b() is false.
		if (!kind.b())
			return null;

		var state = ImageIndexMap.ImageState.Default;
		// Private access picks the Selected state and protected picks Hovered; anything else keeps
		// Default. Extra enum images below ignore the state.
		if (kind.c is ba4 access)
		{
			if (access == ba4.Private)
				state = ImageIndexMap.ImageState.Selected;
			else if (access == ba4.Protected)
				state = ImageIndexMap.ImageState.Hovered;
		}

		// Example: GeneralizedSymbolType.Function maps to ImageKind.Method (12); with private
		// access the state is Selected (4), giving index 12 * 6 + 4 = 76.
		if (kind.d is GeneralizedSymbolType symbolType)
			return _Images.TryGet(ImageIndexMap.GetSymbolIndex(symbolType, state));

		if (kind.d is h51 itemKind)
			return _Images.TryGet(ImageIndexMap.GetKindIndex(itemKind, state));

		if (kind.d != null && _ExtraImages.TryGetValue(kind.d, out var entry))
			return entry;

		return null;
	}

	public int GetIndexOfKnownImage(ImageKind kind)
	{
		return FindEntry(kind)?.Index ?? -1;
	}

	Image LoadImage(int index, bool useStrip)
	{
		try
		{
			Size size = _ImageList.ImageSize;
			// The strip stacks square cells vertically, stepping by the image width: index 3 at
			// width 16 takes the cell at y 48 and needs a strip at least 64 tall. Index 0 never
			// uses the strip. The pixel at (0, width - 1) sets the transparent colour.
			if (useStrip && _Strip != null && index > 0 && (index + 1) * size.Width <= _Strip.Height)
			{
				Bitmap bitmap = _Strip.Clone(new Rectangle(0, index * size.Width, size.Width, size.Height), PixelFormat.Format32bppArgb);
				bitmap.MakeTransparent(bitmap.GetPixel(0, size.Width - 1));
				return bitmap;
			}
		}
		catch
		{
		}

		// Any exception, or any case that fails the strip test, falls back to the ImageList's own
		// image at that index.
		return _ImageList.Images[index];
	}

	/// <summary>
	/// Copies only the images appended by the constructor, in order, onto the end of the target's
	/// list.
	/// </summary>
	internal void CopyAddedImages(ImageList target)
	{
		for (int i = _BuiltinImageCount; i < _Images.Count; i++)
			target.Images.Add(_Images[i].Picture);
	}

	public Image ToWinformsBitmap(zd3 kind)
	{
		// Uses the Default state only.
		return _Images.TryGet(ImageIndexMap.GetImageIndex(kind, ImageIndexMap.ImageState.Default))?.Picture;
	}

	public Image ToWinformsBitmap(ImageKind kind)
	{
		return FindEntry(kind)?.Picture;
	}

	/// <summary>
	/// Icon-library callback: returns null when the symbol maps to no entry or the entry has no
	/// picture; otherwise it returns the picture as bytes.
	/// </summary>
	byte[] GetSymbolImageBytes(GeneralizedSymbolType symbolType)
	{
		int index = ImageIndexMap.GetSymbolIndex(symbolType, ImageIndexMap.ImageState.Default);
		var entry = _Images.TryGet(index);
		if (entry == null)
			return null;
		Image picture = entry.Picture;
		if (picture == null)
			return null;
		return WPFTools.ToByteArray(picture);
	}

	/// <summary>
	/// Same as GetSymbolImageBytes, but for h51 values, of which only Folder and Project map to a
	/// kind.
	/// </summary>
	byte[] GetKindImageBytes(h51 itemKind)
	{
		int index = ImageIndexMap.GetKindIndex(itemKind, ImageIndexMap.ImageState.Default);
		var entry = _Images.TryGet(index);
		if (entry == null)
			return null;
		Image picture = entry.Picture;
		if (picture == null)
			return null;
		return WPFTools.ToByteArray(picture);
	}

	class ImageEntry
	{
		readonly ImageListAdapter _Owner;
		public readonly int Index;
		Image _Image;

		/// <summary>
		/// Extra entries return their stored image; built-in ones call LoadImage on every read,
		/// with no caching.
		/// </summary>
		public Image Picture => _Image ?? _Owner.LoadImage(Index, true);

		public ImageEntry(ImageListAdapter owner, int index, Image image = null)
		{
			_Owner = owner;
			Index = index;
			_Image = image;
		}
	}
}

/// <summary>
/// Sequential layout so that ImageList_GetImageInfo fills the fields in order; the last four ints
/// receive the image rectangle.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ImageListInfo
{
	public IntPtr ImageHandle = IntPtr.Zero;
	public IntPtr MaskHandle = IntPtr.Zero;
	public int Unused1;
	public int Unused2;
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
}

/// <summary>
/// An index is the ImageKind value * 6 + the ImageState value; kinds that map to NoImage give -1.
/// </summary>
static class ImageIndexMap
{
	const ImageKind NoImage = (ImageKind)(-1);
	const int StatesPerKind = 6;

	static ImageKind ToImageKind(h51 itemKind)
	{
		switch (itemKind)
		{
			case h51.Folder:
				return ImageKind.Folder;
			case h51.Project:
				return ImageKind.Project;
			default:
				return NoImage;
		}
	}

	static ImageKind ToImageKind(GeneralizedSymbolType symbolType)
	{
		switch (symbolType)
		{
			case GeneralizedSymbolType.Template:
				return ImageKind.Template;
			case GeneralizedSymbolType.Field:
				return ImageKind.Interface;
			case GeneralizedSymbolType.Variable:
			case GeneralizedSymbolType.LocalVariable:
				return ImageKind.Type;
			case GeneralizedSymbolType.Function:
				return ImageKind.Method;
			case GeneralizedSymbolType.Class:
				return ImageKind.Unknown;
			case GeneralizedSymbolType.Typedef:
				return ImageKind.Indexer;
			case GeneralizedSymbolType.Constant:
				return ImageKind.Event;
			case GeneralizedSymbolType.Namespace:
				return ImageKind.Namespace;
			case GeneralizedSymbolType.Module:
				return ImageKind.Folder;
			case GeneralizedSymbolType.Macro:
				return ImageKind.Enumeration;
			case GeneralizedSymbolType.File:
				return ImageKind.Folder;
			case GeneralizedSymbolType.Event:
				return ImageKind.Constant;
			default:
				return NoImage;
		}
	}

	static ImageKind ToImageKind(zd3 symbolKind)
	{
		switch (symbolKind)
		{
			case zd3.EnumConstant:
				return ImageKind.Property;
			case zd3.Field:
			case zd3.BitField:
				return ImageKind.Interface;
			case zd3.ClassTemplate:
			case zd3.FunctionTemplate:
				return ImageKind.Template;
			case zd3.Function:
			case zd3.Method:
			case zd3.Constructor:
			case zd3.Destructor:
			case zd3.ConversionFunction:
			case zd3.StaticMethod:
			case zd3.Operator:
			case zd3.VirtualMethod:
			case zd3.FunctionDeclaration:
			case zd3.MethodDeclaration:
				return ImageKind.Method;
			case zd3.Variable:
			case zd3.Parameter:
			case zd3.LocalVariable:
			case zd3.GlobalVariable:
			case zd3.StaticVariable:
			case zd3.TemplateParameter:
			case zd3.ExternVariable:
			case zd3.ThreadLocalVariable:
				return ImageKind.Type;
			case zd3.Macro:
				return ImageKind.Enumeration;
			case zd3.Namespace:
				return ImageKind.Namespace;
			case zd3.Class:
			case zd3.Struct:
			case zd3.Union:
			case zd3.ClassTemplateSpecialization:
				return ImageKind.Unknown;
			case zd3.Typedef:
				return ImageKind.Indexer;
			default:
				return NoImage;
		}
	}

	public static int GetImageIndex(zd3 symbolKind, ImageState state = ImageState.Default)
	{
		int kindIndex = (int)ToImageKind(symbolKind);
		if (kindIndex < 0)
			return -1;
		return kindIndex * StatesPerKind + (int)state;
	}

	public static int GetSymbolIndex(GeneralizedSymbolType symbolType, ImageState state = ImageState.Default)
	{
		int kindIndex = (int)ToImageKind(symbolType);
		if (kindIndex < 0)
			return -1;
		return kindIndex * StatesPerKind + (int)state;
	}

	public static int GetKindIndex(h51 itemKind, ImageState state = ImageState.Default)
	{
		int kindIndex = (int)ToImageKind(itemKind);
		if (kindIndex < 0)
			return -1;
		return kindIndex * StatesPerKind + (int)state;
	}

	/// <summary>
	/// Same layout as GetImageIndex, with cr1 access choosing the state the way FindEntry does for
	/// ba4.
	/// </summary>
	public static int GetIndexWithState(zd3 symbolKind, cr1 access)
	{
		int kindIndex = (int)ToImageKind(symbolKind);
		if (kindIndex < 0)
			return -1;

		ImageState state;
		switch (access)
		{
			case cr1.Private:
				state = ImageState.Selected;
				break;
			case cr1.Protected:
				state = ImageState.Hovered;
				break;
			default:
				state = ImageState.Default;
				break;
		}
		return kindIndex * StatesPerKind + (int)state;
	}

	/// <summary>
	/// Values count from 0 in declaration order, so reordering members changes every computed
	/// index.
	/// </summary>
	public enum ImageKind
	{
		Unknown,
		Event,
		Delegate,
		Field,
		Property,
		Constant,
		Operator,
		Interface,
		Struct,
		Enumeration,
		Local,
		Parameter,
		Method,
		Constructor,
		Folder,
		Namespace,
		Alias,
		Label,
		Tuple,
		Template,
		Indexer,
		Record,
		Module,
		Type,
		Resource,
		Project,
	}

	/// <summary>
	/// Default is 0; of these states, only Default, Hovered and Selected are chosen anywhere in
	/// this code.
	/// </summary>
	public enum ImageState
	{
		Default,
		Primary,
		Secondary,
		Hovered,
		Selected,
		Disabled,
		Pressed,
	}
}
