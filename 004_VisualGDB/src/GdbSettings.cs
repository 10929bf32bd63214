/// <summary>
/// The Linux packages that the toolchains, the build and the debugger ask for on a Linux machine.
/// </summary>
public static class GdbSettings
{
	public static readonly TestableLinuxPackage GccPackage = new TestableLinuxPackage { ID = "gcc", UserFriendlyName = "GCC", DefaultPackageName = "g++", BinaryToCheck = "g++" };
	public static readonly TestableLinuxPackage ClangPackage = new TestableLinuxPackage { ID = "clang", UserFriendlyName = "Clang", DefaultPackageName = "clang", BinaryToCheck = "clang" };
	public static readonly TestableLinuxPackage GdbPackage = new TestableLinuxPackage { ID = "gdb", UserFriendlyName = "GDB", DefaultPackageName = "gdb", BinaryToCheck = "gdb" };
	public static readonly TestableLinuxPackage LldbPackage = new TestableLinuxPackage { ID = "lldb", UserFriendlyName = "LLDB", DefaultPackageName = "lldb", BinaryToCheck = "lldb" };
	public static readonly TestableLinuxPackage MakePackage = new TestableLinuxPackage { ID = "make", UserFriendlyName = "Make", DefaultPackageName = "make", BinaryToCheck = "make" };
	public static readonly TestableLinuxPackage CMakePackage = new TestableLinuxPackage { ID = "cmake", UserFriendlyName = "CMake", DefaultPackageName = "cmake", BinaryToCheck = "cmake" };
	public static readonly TestableLinuxPackage ValgrindPackage = new TestableLinuxPackage { ID = "valgrind", UserFriendlyName = "Valgrind", DefaultPackageName = "valgrind", BinaryToCheck = "valgrind" };

	/// <summary>
	/// The GDB that debugs targets of any architecture, used where the toolchain brings no GDB
	/// of its own; a toolchain test finds the path chosen for it among the variables under ID.
	/// </summary>
	public static readonly TestableLinuxPackage AlternativeGdb = new TestableLinuxPackage { ID = "gdb-multiarch", UserFriendlyName = "GDB (multi-architecture)", DefaultPackageName = "gdb-multiarch", BinaryToCheck = "gdb-multiarch" };
}
