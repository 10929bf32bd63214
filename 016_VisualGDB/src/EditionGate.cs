/// <summary>
/// The edition tiers of the package's menus (MenuCommandManager): which tiers of commands the
/// registered licence shows. The lower tier is any of the three low bits, the higher tier bit 4
/// (which shows both). The default, ab, reads the licence through EditionChecker: the Ultimate
/// edition gives the higher tier, the Custom edition the lower one, and no licence none.
/// </summary>
internal static class EditionGate
{
	public struct Feature
	{
		readonly int _Value;

		Feature(int value)
		{
			_Value = value;
		}

		public static Feature ab
		{
			get
			{
				int value = 0;
				if (EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
					value |= 4;
				if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
					value |= 1;
				return new Feature(value);
			}
		}

		public static explicit operator Feature(int value) => new Feature(value);

		public static explicit operator int(Feature feature) => feature._Value;
	}
}
