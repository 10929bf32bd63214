using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// The categories (filters) that the project tree sorts source files into.
	/// </summary>
	public class SourceFileCategories
	{
		public SourceFileCategory[] Categories;

		/// <summary>
		/// The category whose extensions name the file's extension (the first one, in the order
		/// of the list); null when none does.
		/// </summary>
		public SourceFileCategory Find(string fileName)
		{
			string extension = Path.GetExtension(fileName ?? "");
			return Categories?.FirstOrDefault(c => c.Matches(extension));
		}

		/// <summary>
		/// Gives each category the image of the project tree named by its Icon (a member of the
		/// tree's image enum); a category whose Icon names none gets the fallback.
		/// </summary>
		public void AssignIcons<_IconIndexType>(_IconIndexType fallback) where _IconIndexType : struct, Enum
		{
			foreach (var category in Categories ?? new SourceFileCategory[0])
				category.AssignedIconKey = Enum.TryParse(category.Icon, out _IconIndexType icon) ? icon : fallback;
		}

		public class SourceFileCategory
		{
			public string FilterName;
			public int Priority;

			/// <summary>
			/// The extensions of the category's files, separated by semicolons ("*.c;*.cpp" or
			/// ".c;.cpp").
			/// </summary>
			public string Extensions;

			/// <summary>
			/// The name of the image that the tree shows for the category's files.
			/// </summary>
			public string Icon;

			[XmlIgnore]
			public Enum AssignedIconKey;

			public bool Matches(string extension)
			{
				if (string.IsNullOrEmpty(extension) || Extensions == null)
					return false;
				return Extensions.Split(';').Select(e => e.Trim().TrimStart('*')).Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
			}

			/// <summary>
			/// The category of the files that no category names: they are listed last, with the
			/// given image.
			/// </summary>
			public static SourceFileCategory MakeFallbackCategory(Enum icon)
			{
				return new SourceFileCategory { FilterName = "Other Files", Priority = int.MaxValue, Icon = icon.ToString(), AssignedIconKey = icon };
			}
		}
	}
}
