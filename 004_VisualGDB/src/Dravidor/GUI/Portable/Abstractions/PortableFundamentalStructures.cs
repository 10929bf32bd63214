/*
 * Small value types for edge thicknesses and for image references with an optional square forced
 * size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dravidor.GUI.Portable.Abstractions
{
	public struct PortableThickness
	{
		public double Left, Top, Right, Bottom;

		/// <summary>
		/// Sum of both sides. Example: Left 2 and Right 3 give 5.
		/// </summary>
		public double TotalHorizontal => Right + Left;
		public double TotalVertical => Bottom + Top;
	}

	public struct PortableImageSource
	{
		public readonly ImageSource Image;
		public readonly string OptionalOriginalUri;
		/// <summary>
		/// The URL must be absolute, otherwise the Uri constructor throws. No forced size is set.
		/// </summary>
		public PortableImageSource(string url) : this(new BitmapImage(new Uri(url, UriKind.Absolute)), null, url)
		{

		}
		public PortableImageSource(ImageSource image, int? forcedSize = null, string optionalOriginalUri = null)
		{
			Image = image;
			OptionalOriginalUri = optionalOriginalUri;
			// Zero or negative sizes become null. A null size stays null, because a lifted
			// comparison with null is false.
			if (forcedSize <= 0)
				forcedSize = null;
			ForcedSize = forcedSize;
		}

		public int? ForcedSize;

		/// <summary>
		/// A forced size wins on both axes. Otherwise the image's size is truncated to an int, for
		/// example 16.7 becomes 16, and no image gives 0.
		/// </summary>
		public int Width => ForcedSize ?? (int)(Image?.Width ?? 0);
		public int Height => ForcedSize ?? (int)(Image?.Height ?? 0);

		public bool IsValid => Image != null;
		public System.Windows.Controls.Image CreateImage()
		{
			if (!IsValid)
				return null;
			System.Windows.Controls.Image img = new System.Windows.Controls.Image { Source = Image };
			// A forced size makes the Image square.
			if (ForcedSize.HasValue)
				img.Width = img.Height = ForcedSize.Value;
			return img;
		}

		public override string ToString()
		{
			return Image?.ToString() ?? "(empty)";
		}
	}
}
