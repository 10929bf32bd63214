using VisualGDB.Backend.Subsystems;

/// <summary>
/// Describes a property page (order, icon and title) and creates it on demand.
/// </summary>
interface IPropertyPageDescriptor
{
	int SortOrder { get; }
	ProjectPropertyPageIcon Icon { get; }
	string Title { get; }
	IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry route);
	/// <summary>
	/// True when a page created by the other descriptor can be kept in place of one created by
	/// this one.
	/// </summary>
	bool IsEquivalentTo(IPropertyPageDescriptor other);
}
