using System;
using CppProjectEngine.CodeExplorer;

namespace CppLanguageService
{
	/// <summary>
	/// The Code Explorer icon of a symbol kind: the GlobalSymbolIcon of the same name, or None.
	/// </summary>
	public static class IconProvider
	{
		public static GlobalSymbolIcon GetIcon(TokenKind kind)
		{
			return Enum.TryParse(kind.ToString(), out GlobalSymbolIcon icon) ? icon : GlobalSymbolIcon.None;
		}

		/// <summary>
		/// The icon of a relation of the details pane: references to the left for the inverse direction.
		/// </summary>
		public static GlobalSymbolIcon GetItemIcon(CodeExplorer.ProjectItem relation) => relation.Inverse ? GlobalSymbolIcon.ReferenceLeft : GlobalSymbolIcon.ReferenceRight;

		/// <summary>
		/// The semantic-search queries for a symbol selected in the globals list: the symbol itself, by
		/// its entry ID and fully qualified name.
		/// </summary>
		public static SymbolReference2[] GetQueries(IGlobalSymbolItem item) => new[] { new SymbolReference2(item.GetInternalID(), default(ReferenceKinds), item.FQN) };

		/// <summary>
		/// The details pane's relation kind for the relation a related entry reports (fg3.a.n()): the
		/// engine's relation bits and the pane's are the same CodeExplorerRelationType flags.
		/// </summary>
		public static CodeExplorerRelationType ToRelationKind(CodeExplorerRelationType relation) => relation;
	}
}
