/*
 * Declares category filters, each with a nullable enabled flag, an icon and an indent, and a
 * collection that exposes the filters, a summary and global commands.
 */
namespace Dravidor.GUI.WPF.Controls.Specialized
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ICategoryBasedFilter
	{
		string Name { get; }
		bool? IsEnabled { get; set; }
		object Icon { get; }
		int Indent { get; }
		void SetEnabled(bool value, bool isExplicit = false);
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ICategoryBasedFilterCollection
	{
		ICategoryBasedFilter[] Filters { get; }
		string Summary { get; }
		ICategoryBasedFilterCommand[] GlobalCommands { get; }
	}
}
