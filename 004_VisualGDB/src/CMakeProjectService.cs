using System;
using System.Windows.Forms;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.CMakeClient;

/// <summary>
/// What the IDE package hands to each CMake project that it opens (one for all of them): the
/// property pages that the project's nodes offer, the images of the project tree, and the
/// categories (filters) that a target's source files are sorted into.
/// </summary>
internal class CMakeProjectService
{
	/// <summary>
	/// The property pages of the project's nodes (the project's items, a target's debug, headers,
	/// advanced and deployment settings) and the images of its tree.
	/// </summary>
	public class Settings
	{
		public Type ItemsPageType;
		public Type DebugPageType;
		public Type HeadersPageType;
		public Type AdvancedPageType;
		public Type DeploymentPageType;
		public ImageList Images;

		/// <summary>
		/// The property page types that the IDE package registers, by name (part 006's
		/// PageRegistry.PageTypesByName).
		/// </summary>
		public System.Collections.Generic.Dictionary<string, Type> PageRegistry;
	}

	public readonly Settings Pages;

	public readonly SourceFileCategories Categories;

	public CMakeProjectService(Settings settings)
	{
		Pages = settings;
		Categories = KnownDataFiles.SourceFileCategories.Load();
		Categories.AssignIcons(CMakeImageIndex.File_Generic);
	}
}
