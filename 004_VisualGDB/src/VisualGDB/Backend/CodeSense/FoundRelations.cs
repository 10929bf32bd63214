/*
 * The result of a relations query: entity lists on two sides of a main entity, with a summary and
 * placeholder text for each side. The constructor may swap the two input arrays before storing
 * them, and each entity can be tested against a text filter.
 */
using System;

namespace VisualGDB.Backend.CodeSense
{
	public class FoundRelations
	{
		public class Entity
		{
			public IconType Icon;

			public readonly string FQN;
			public readonly string LongUserFriendlyName;

			protected Entity (string fqn, string longUserFriendlyName)
			{
				FQN = fqn;
				LongUserFriendlyName = longUserFriendlyName;
			}

			/// <summary>
			/// A null or empty filter matches every entity; otherwise the match is a
			/// case-insensitive substring search on the long name. A null name is treated as empty,
			/// so it matches only a null or empty filter.
			/// </summary>
			public bool MatchesFilter (string filter)
			{
				if (!string.IsNullOrEmpty (filter))
					return -1 != (LongUserFriendlyName ?? "").IndexOf (filter, StringComparison.InvariantCultureIgnoreCase);
				return true;
			}
		}
		public Entity[] Left;
		public Entity[] Right;

		public enum IconType
		{
			None,
			Field,
			Method,
			Class,
		}

		public Entity MainEntity;

		public string LeftPlaceholder;
		public string RightPlaceholder;

		public FoundRelations (Entity[] left, Entity[] right, Entity mainEntity, string summary, bool swapLeftAndRight)
		{
			// With swapping on, the given left list is stored as Right and the given right list as
			// Left.
			if (swapLeftAndRight)
			{
				Left = right;
				Right = left;
			}
			else
			{
				Left = left;
				Right = right;
			}
			Summary = summary;
			MainEntity = mainEntity;
		}

		public string Summary { get; }
	}
}
