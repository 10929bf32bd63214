using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A kind of relation the details pane lists for a symbol (e.g. what it calls, or what calls it): its
	/// name, whether it is the inverse direction of the relation, and whether the related symbols are
	/// the references themselves (direct) or found through them.
	/// </summary>
	public class ProjectItem
	{
		public readonly string Name;
		public readonly bool Inverse;
		public readonly RelationType Type;

		public ProjectItem(string name, bool inverse, RelationType type)
		{
			Name = name;
			Inverse = inverse;
			Type = type;
		}

		public override string ToString() => Name;

		public class RelationType
		{
			public readonly bool Direct;

			public RelationType(bool direct)
			{
				Direct = direct;
			}

			public bool IsDirect() => Direct;
		}

		/// <summary>
		/// The relations the details pane offers: references in both directions.
		/// </summary>
		public static readonly ProjectItem[] All =
		{
			new ProjectItem("References", false, new RelationType(true)),
			new ProjectItem("Referenced by", true, new RelationType(false)),
		};
	}
}
