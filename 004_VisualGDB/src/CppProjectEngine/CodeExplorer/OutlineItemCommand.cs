/*
 * Commands that collapse or expand outline items.
 */
namespace CppProjectEngine.CodeExplorer
{
	public enum OutlineItemCommand
	{
		CollapseDirectChildren,
		CollapseSiblings,
		CollapseLevel,
		CollapseType,
		CollapseAbove,
		CollapseBelow,
		/// <summary>
		/// Marks where expand commands begin: ExpandAll shares its value 6, so values 0 to 5 are
		/// the collapse commands.
		/// </summary>
		FirstExpandCommand,
		ExpandAll = FirstExpandCommand,
		ExpandDirectChildren,
		ExpandRecursively,
		ExpandSiblings,
		ExpandLevel,
		ExpandType,
		ExpandAbove,
		ExpandBelow,
		ToggleLevelCollapse,
		OpenIncludedFile,
	}
}
