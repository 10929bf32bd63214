using System;

namespace MeldeTia.Settings
{
	/// <summary>
	/// Names the icon set that an enum's values stand for: the set's path in the icon catalog and
	/// the icon size in pixels (0 when the set has no fixed size).
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public class IconEnumAttribute : Attribute
	{
		public readonly string Path;
		public readonly int Size;

		/// <summary>
		/// A loader type for icons that the catalog does not hold; null for the catalog's own.
		/// </summary>
		public Type CustomLoaderType { get; set; }

		public IconEnumAttribute(string path, int size = 0)
		{
			Path = path;
			Size = size;
		}
	}
}
