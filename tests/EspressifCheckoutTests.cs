/*
 * Exercises IDFCheckoutDatabase through its static helpers. A database is saved as XML into a temp
 * toolchain folder and read back with LoadCheckouts. TryLocateBestMatch picks among in-memory
 * checkouts, and IDFCheckoutManager refuses a Python environment for a folder that does not exist.
 */
using System.IO;
using VisualGDB.WPF.Embedded;
using Xunit;
using static VisualGDB.WPF.Embedded.IDFCheckoutDatabase;

/// <summary>
/// The ESP-IDF/ADF checkouts that a toolchain keeps (IDFCheckouts.xml in its directory) and how a
/// project's checkout is matched to them.
/// </summary>
public class EspressifCheckoutTests
{
	[Fact]
	public void CheckoutsOfAToolchainAreReadFromItsDatabaseAndFilteredByType()
	{
		string dir = Path.Combine(Path.GetTempPath(), "idf-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		var database = new IDFCheckoutDatabase();
		database.Checkouts.Add(new IDFCheckout { Version = "v4.4", Subdirectory = "esp-idf/v4.4" });
		database.Checkouts.Add(new IDFCheckout { Version = "v2.6", Subdirectory = "esp-adf/v2.6", Type = SDKType.ESPADF });
		// DatabaseFileName names the file that LoadCheckouts reads from the toolchain folder.
		BSPEngine.XmlTools.SaveObject(database, Path.Combine(dir, DatabaseFileName));

		// Any keeps both checkouts. ESPADF keeps only the ADF one, whose TypeHint labels its kind.
		Assert.Equal(2, LoadCheckouts(dir, false, SDKType.Any).Length);
		var adf = Assert.Single(LoadCheckouts(dir, false, SDKType.ESPADF));
		Assert.Equal("v2.6", adf.Version);
		Assert.Equal("(ESP-ADF)", adf.TypeHint);
	}

	[Fact]
	public void AProjectCheckoutMatchesTheSameFolderFirstThenTheSameVersionElsewhere()
	{
		var moved = new IDFCheckout { Version = "v5.1", Subdirectory = "elsewhere/v5.1" };
		var exact = new IDFCheckout { Version = "v5.1", Subdirectory = "esp-idf/v5.1" };
		var other = new IDFCheckout { Version = "v5.0", Subdirectory = "esp-idf/v5.0" };
		var wanted = new IDFCheckout { Version = "v5.1", Subdirectory = "esp-idf/v5.1" };

		// List order does not matter: the checkout in the same folder wins even when it comes
		// last, after moved with the same version. Without one, the same version in another folder
		// wins over v5.0.
		Assert.Same(exact, TryLocateBestMatch(new[] { moved, other, exact }, wanted));
		Assert.Same(moved, TryLocateBestMatch(new[] { other, moved }, wanted));
		// The same version of another SDK type is no match; only when asked, the first one stands in.
		var adf = new IDFCheckout { Version = "v5.1", Subdirectory = "esp-idf/v5.1", Type = SDKType.ESPADF };
		Assert.Null(TryLocateBestMatch(new[] { adf }, wanted));
		Assert.Same(adf, TryLocateBestMatch(new[] { adf }, wanted, true));
	}

	[Fact]
	public void APythonEnvironmentIsOnlyProvidedForACheckoutThatExists()
	{
		// The path is never created, so the checkout cannot exist.
		string missing = Path.Combine(Path.GetTempPath(), "idf-" + Path.GetRandomFileName());
		var client = new PythonClientSubsystem.IdfCheckoutSource(new IDFCheckout { Version = "v4.4", Subdirectory = "esp-idf/v4.4" });
		var ex = Assert.ThrowsAny<System.Exception>(() => IDFCheckoutManager.ProvideVirtualPythonEnvironment(new EspressifToolchainInfo(), missing, MeldeTia.Settings.YesNoAsk.No, client));
		// The message is exactly Missing followed by the path that was passed.
		Assert.Equal("Missing " + missing, ex.Message);
	}
}
