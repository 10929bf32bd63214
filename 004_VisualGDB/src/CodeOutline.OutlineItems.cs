/*
 * Builds the entries of a code outline. NameSelectors wraps an outline entity and takes its range,
 * display name, tooltip and declaration navigation from that entity. MethodGroupItem takes an
 * inclusive run of existing items as its children and spans from the start of the first to the end
 * of the last. The two directive items turn an include or define directive into an outline range
 * and display text. Every tooltip is built from the wrapped object's own formatting or ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public partial class CodeOutline
{
	public partial class NameSelectors : OutlineItem
	{
		public NameSelectors(OutlineEntity entity)
		{
			this.entity = entity;
		}

		public override SourceRange Range => new SourceRange(entity.Definition.Start, entity.Definition.End);

		public override TooltipContent CreateDescription(DescriptionContext b, string a = null)
		{
			return new TooltipContent(entity.FormatDescription(b.Document, b.Position, b.Options, a), null);
		}

		/// <summary>
		/// Display name is only the last segment of the qualified name, or null when the entity has
		/// no name or no segments.
		/// </summary>
		public override string Name => entity.FullName?.Segments?.LastOrDefault().Name;

		/// <summary>
		/// Only entities whose definition is flagged as a method count as supported.
		/// </summary>
		public bool IsSupported => entity.Definition.Flags.Contains(EntityFlag.Method);

		/// <summary>
		/// Returns the qualifier of the entity's full name with any leading segments it shares with
		/// other removed, joined by "::". Example: entity A::B::C with other A::X shares one
		/// segment, so num2 = 3 - 1 - 1 = 1 and the result is "B". A single-segment name yields
		/// null, and a null other yields every segment but the last.
		/// </summary>
		public string GetRelativeName(QualifiedName other)
		{
			if (entity.FullName?.Segments is not { Length: >1 })
			{
				return null;
			}
			if (other?.Segments == null)
			{
				return string.Join("::", from s in entity.FullName.Segments.Take(entity.FullName.Segments.Length - 1)
					select s.Name);
			}
			int num = 0;
			// Counts leading segments that match by name, stopping at the first mismatch or at the
			// end of the shorter name.
			for (int i = 0; i < Math.Min(entity.FullName.Segments.Length, other.Segments.Length) && entity.FullName.Segments[i].Name == other.Segments[i].Name; i++)
			{
				num++;
			}
			int num2 = entity.FullName.Segments.Length - num - 1;
			// The shared prefix covers the whole qualifier, e.g. entity A::B::f with other A::B
			// gives num2 = 0, so there is nothing left to show.
			if (num2 <= 0)
			{
				return null;
			}
			return string.Join("::", from s in entity.FullName.Segments.Skip(num).Take(num2)
				select s.Name);
		}

		public override NavigationRequest CreateNavigation(NavigationRequest b, Action a)
		{
			// Unresolved entities give no navigation target, and the caller receives null.
			if (entity.IsUnresolved)
			{
				return null;
			}
			return new SymbolNavigator(entity.File, entity.FullName).Navigate(b, a, NavigationKind.Declaration);
		}
	}

	public partial class MethodGroupItem : OutlineItem
	{
		public override SourceRange Range => range;

		public override string Name => name;

		/// <summary>
		/// first and last are inclusive indexes into items, so items[first] supplies the start of
		/// the range and items[last] its end; both must exist, and the items must be in source
		/// order for the range to cover the group.
		/// </summary>
		public MethodGroupItem(string name, List<OutlineItem> items, int first, int last)
		{
			this.name = name;
			for (int i = first; i <= last; i++)
			{
				Children.Add(items[i]);
			}
			range = new SourceRange(items[first].Range.InclusiveStart, items[last].Range.ExclusiveEnd);
		}

		public override TooltipContent CreateDescription(DescriptionContext b, string a = null)
		{
			return new TooltipContent(name + " methods", null);
		}
	}

	public partial class IncludeDirectiveItem : OutlineItem
	{
		/// <summary>
		/// Covers one line, from column 0 up to the directive's end column.
		/// </summary>
		public override SourceRange Range => new SourceRange(new SourceCoordinates(directive.Line, 0), new SourceCoordinates(directive.Line, directive.EndColumn));

		public override string DirectiveText => "#include " + directive.FileName;

		public IncludeDirectiveItem(IncludeDirective directive)
		{
			this.directive = directive;
		}

		public override TooltipContent CreateDescription(DescriptionContext a, string b = null)
		{
			return new TooltipContent(directive.ToString(), null);
		}
	}

	public partial class DefineDirectiveItem : OutlineItem
	{
		public override SourceRange Range => directive.Range;

		public override string DefineText => "#define " + directive.Text;

		public DefineDirectiveItem(DefineDirective directive)
		{
			this.directive = directive;
		}

		public override TooltipContent CreateDescription(DescriptionContext a, string b = null)
		{
			return new TooltipContent(directive.ToString(), null);
		}
	}
}
