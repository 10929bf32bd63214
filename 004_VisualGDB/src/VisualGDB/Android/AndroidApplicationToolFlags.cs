namespace VisualGDB.Android
{
	/// <summary>
	/// The application-wide settings of an NDK project (its Application.mk); a null field leaves
	/// its variable as it is in the makefile.
	/// </summary>
	public class AndroidApplicationToolFlags
	{
		public string APP_ABI;
		public string NDK_TOOLCHAIN_VERSION;
		public string APP_STL;
		/// <summary>
		/// APP_CFLAGS without the test framework's placeholder.
		/// </summary>
		public string CFLAGS;
		/// <summary>
		/// APP_CPPFLAGS without the test framework's placeholder.
		/// </summary>
		public string CXXFLAGS;
		/// <summary>
		/// APP_LDFLAGS.
		/// </summary>
		public string LDFLAGS;
		/// <summary>
		/// The flags of the test framework (TEST_FRAMEWORK_FLAGS), which the C and C++ flags then
		/// name.
		/// </summary>
		public string TestFlags;
	}
}
