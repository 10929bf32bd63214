namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The project file properties that property pages set through a one-way transform.
	/// </summary>
	public static class ProjectPropertyKeys
	{
		/// <summary>
		/// The linker keeps the relocation records in the built program (the tracing page needs them).
		/// </summary>
		public static readonly ProjectPropertyKey EmitRelocations = new ProjectPropertyKey("Ld", "EmitRelocations", "true");
	}
}
