namespace VisualGDB.Android
{
	/// <summary>
	/// One module of an NDK makefile (Android.mk): the block from "include $(CLEAR_VARS)" to the
	/// include of its build or prebuilt target. StartLine and Endline are the block's physical
	/// lines in the makefile; a module that is not written yet has -1 for both.
	/// </summary>
	public class AndroidModule
	{
		public int StartLine;
		public int Endline;
		/// <summary>
		/// LOCAL_MODULE.
		/// </summary>
		public string Name;
		/// <summary>
		/// LOCAL_SRC_FILES (for a prebuilt module, the library file first).
		/// </summary>
		public string[] LocalSourceFiles;
		/// <summary>
		/// LOCAL_EXPORT_C_INCLUDES.
		/// </summary>
		public string[] LocalExportIncludes;
		public AndroidModuleType OutputType;
		public AndroidModuleToolFlags Flags;

		public AndroidModule()
			: this(-1, -1)
		{
		}

		public AndroidModule(int startLine, int endLine)
		{
			StartLine = startLine;
			Endline = endLine;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
