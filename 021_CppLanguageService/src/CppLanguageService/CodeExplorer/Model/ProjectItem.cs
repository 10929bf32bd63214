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

		/// <summary>
		/// The search option bit of a relation searched in the inverse direction (who refers to the
		/// symbol rather than what it refers to).
		/// </summary>
		public const uint InverseSearchOption = 1;

		/// <summary>
		/// True: the relation's bits are followed by a search; false: they are kept out of it. Every
		/// relation of All is followed.
		/// </summary>
		public bool IsIncluded() => true;

		/// <summary>
		/// The search option bits of the relation: InverseSearchOption for an inverse one.
		/// </summary>
		public uint GetSearchOptions() => Inverse ? InverseSearchOption : 0;

		/// <summary>
		/// The relation of the other direction, which a common-roots search climbs through (the first
		/// relation of All whose Inverse differs; this one when there is none).
		/// </summary>
		public ProjectItem GetInverse() => All.FirstOrDefault(r => r.Inverse != Inverse) ?? this;

		public class RelationType
		{
			public readonly bool Direct;

			/// <summary>
			/// The kinds of reference (CodeExplorerRelationType bits) the relation covers.
			/// </summary>
			public readonly CodeExplorerRelationType Relations;

			public RelationType(bool direct, CodeExplorerRelationType relations = AnyReference)
			{
				Direct = direct;
				Relations = relations;
			}

			public bool IsDirect() => Direct;

			/// <summary>
			/// The relation's bits as a semantic search takes them (SemanticSearchParameters.IncludedRelations/ExcludedRelations).
			/// </summary>
			public uint GetRelationBits() => (uint)Relations;
		}

		const CodeExplorerRelationType AnyReference = CodeExplorerRelationType.Read | CodeExplorerRelationType.Write | CodeExplorerRelationType.Instance |
			CodeExplorerRelationType.Pointer | CodeExplorerRelationType.SmartPointer | CodeExplorerRelationType.HeapAlloc | CodeExplorerRelationType.HeapFree |
			CodeExplorerRelationType.StackInstance;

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
