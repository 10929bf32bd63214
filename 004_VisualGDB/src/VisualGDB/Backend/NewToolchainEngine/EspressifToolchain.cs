using BSPEngine;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// A toolchain from the Espressif tools whose SDK checkouts (ESP-IDF/ADF) are kept in a directory
	/// of their own (<see cref="IdfLocation"/>) rather than under the toolchain; see
	/// <see cref="VisualGDB.WPF.Embedded.EspressifToolchainInfo"/>.
	/// </summary>
	public class EspressifToolchain : ManagedToolchain
	{
		public EspressifToolchain(LoadedToolchain toolchain, string idfLocation)
			: base(toolchain)
		{
			IdfLocation = idfLocation;
		}

		/// <summary>
		/// The directory that the checkouts' subdirectories are relative to.
		/// </summary>
		public string IdfLocation { get; }

		public override ToolchainIconType Icon => ToolchainIconType.Espressif;
	}
}
