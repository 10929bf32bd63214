namespace ZalmeZa.Terminal
{
	/// <summary>
	/// How one terminal cell is drawn. Colours are 1-based palette indices; 0 is the control's
	/// default colour. The default value (nothing set) draws as plain text.
	/// </summary>
	public struct CellAttributes
	{
		public byte ForeColor;
		public byte BackColor;

		/// <summary>
		/// Bold: the bright half of the palette.
		/// </summary>
		public bool AllowBrightColors;

		/// <summary>
		/// Reverse video: foreground and background swapped.
		/// </summary>
		public bool XORColors;

		public CellAttributeExtension Extension;
		public CellLink Link;

		public bool IsInvalid
		{
			get { return AreAttributesEqual(default(CellAttributes)); }
		}

		public bool AreAttributesEqual(CellAttributes other)
		{
			return ForeColor == other.ForeColor && BackColor == other.BackColor && AllowBrightColors == other.AllowBrightColors &&
				XORColors == other.XORColors && Extension == other.Extension && Link.Target == other.Link.Target;
		}

		public override string ToString()
		{
			return string.Format("fg={0} bg={1}{2}{3}", ForeColor, BackColor, AllowBrightColors ? " bright" : "", XORColors ? " reverse" : "");
		}

		/// <summary>
		/// The hyperlink that a cell belongs to (drawn underlined).
		/// </summary>
		public struct CellLink
		{
			public LinkTarget Target;
		}

		public class LinkTarget
		{
			public string Uri;

			public bool IsValid
			{
				get { return !string.IsNullOrEmpty(Uri); }
			}
		}
	}
}
