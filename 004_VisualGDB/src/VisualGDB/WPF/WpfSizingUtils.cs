namespace VisualGDB.WPF
{
	/// <summary>
	/// The size that property pages and wizard pages are laid out for (their markup binds Width
	/// and Height to these), so all pages fill the same area of the dialog. The values are the
	/// design size of the pages (595 x 374).
	/// </summary>
	public static class WpfSizingUtils
	{
		public static double PropertyPageWidth => 595;
		public static double PropertyPageHeight => 374;
	}
}
