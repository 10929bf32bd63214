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
	}
}
