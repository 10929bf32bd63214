/*
 * Toolchain selection contracts and enums: a selectable toolchain shows an ID, icon and detail
 * text, and local ones add a name and location hint.
 */
namespace VisualGDB.Backend.NewToolchainEngine
{
	public interface ISelectableToolchain
	{
		bool IsDeletable { get; }
		string UniqueID { get; }
		ToolchainIconType Icon { get; }
		string DetailLine { get; }
		string UserFriendlyTarget { get; }
	}

	public interface ILocalToolchain : ISelectableToolchain
	{
		string Name { get; }
		string LocationHint { get; }
	}

	public enum KnownToolchainTool
	{
		Unknown,
		Make,
		GCC,
		GXX,
		GDB,
		EffectiveLD,
		Objcopy,
		AR,
		CMake,
		Ninja,
		GCOV,
		/// <summary>
		/// Limit is 11, the number of tool members above it, so it can serve as a per-tool count.
		/// </summary>
		Limit,
	}

	public enum ToolchainIconType
	{
		None,
		Windows,
		Cygwin,
		Linux,
		Embedded,
		Espressif,
		PicoSDK,
		NRFConnect,
		Download,
	}

	public enum ToolchainProviderIcon
	{
		OpenFile,
		Download,
		Cygwin,
		Windows,
	}
}
