using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The entities a refactoring script works on: one entity by its fully qualified name, or a group of them.
	/// </summary>
	public class EntityManipulationSpecification
	{
		public readonly string FullyQualifiedName;

		public EntityManipulationSpecification(string fullyQualifiedName)
		{
			FullyQualifiedName = fullyQualifiedName;
		}

		public class Group : EntityManipulationSpecification
		{
			public readonly EntityManipulationSpecification[] Items;

			public Group(EntityManipulationSpecification[] items) : base(null)
			{
				Items = items;
			}
		}
	}
}
