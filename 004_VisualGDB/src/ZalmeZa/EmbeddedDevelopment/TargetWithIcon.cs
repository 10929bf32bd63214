using System;

namespace ZalmeZa.EmbeddedDevelopment
{
	/// <summary>
	/// A target's name and the icon that shows its kind.
	/// </summary>
	public class TargetWithIcon
	{
		public readonly string Name;
		public readonly Enum Icon;

		public TargetWithIcon(string name, Enum icon)
		{
			Name = name;
			Icon = icon;
		}
	}
}
