namespace VisualGDB.Android
{
	/// <summary>
	/// The compiler and linker settings of one NDK makefile module (its LOCAL_* variables); a null
	/// field leaves its variable as it is in the makefile.
	/// </summary>
	public class AndroidModuleToolFlags
	{
		/// <summary>
		/// LOCAL_C_INCLUDES.
		/// </summary>
		public string[] IncludeDirectories;
		/// <summary>
		/// LOCAL_STATIC_LIBRARIES: other modules linked statically.
		/// </summary>
		public string[] StaticLibraries;
		/// <summary>
		/// LOCAL_SHARED_LIBRARIES: other modules linked dynamically.
		/// </summary>
		public string[] SharedLibraries;
		/// <summary>
		/// LOCAL_LDLIBS: system libraries (-llog, ...).
		/// </summary>
		public string[] SystemLibraries;
		/// <summary>
		/// LOCAL_CFLAGS.
		/// </summary>
		public string CFLAGS;
		/// <summary>
		/// LOCAL_CPPFLAGS.
		/// </summary>
		public string CXXFLAGS;
		/// <summary>
		/// LOCAL_LDFLAGS.
		/// </summary>
		public string LDFLAGS;
		public string LOCAL_CPP_FEATURES;
	}
}
