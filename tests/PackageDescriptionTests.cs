/*
 * Parses a small in-memory pack description into PackageDescription and checks the package name,
 * the top-level components, the attributes a bundle passes to its components, and the API list.
 * The temporary folder only serves as the root of the imported toolchain and is removed
 * afterwards.
 */
using System.IO;
using System.Linq;
using System.Xml;
using BSPEngine;
using Xunit;

public class PackageDescriptionTests
{
	[Fact]
	public void PackFileGivesNameBundleComponentsAndApis()
	{
		string dir = Path.Combine(Path.GetTempPath(), "pdsc-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		try
		{
			var doc = new XmlDocument();
			doc.LoadXml(@"<package><name>Demo_DFP</name>
<components>
  <bundle Cbundle='Board' Cclass='Device' Cversion='1.2.0'>
    <component Cgroup='Startup' Cversion='2.0.0'/>
    <component Cgroup='HAL' Cclass='Driver'/>
  </bundle>
  <component Cclass='CMSIS' Cgroup='CORE'/>
</components>
<apis><api Cclass='Driver' Cgroup='USART' exclusive='1' Capiversion='2.3'/></apis>
</package>");
			var toolchain = new LoadedToolchain(new ToolchainSource.Imported(dir), new Toolchain(), false);
			var pack = new PackageDescription(toolchain, Path.Combine(dir, "Demo.pdsc"), doc);

			Assert.Equal("Demo_DFP", pack.PackageName);
			// The top level holds the bundle and the CMSIS component, so the count is 2. The
			// bundle's own two components are counted inside it.
			Assert.Equal(2, pack.Components.Count);
			var bundle = Assert.IsType<PackageDescription.ComponentBundle>(pack.Components[0]);
			Assert.Equal("Board", bundle.Name);
			// A component takes the bundle's attributes that it does not set itself.
			var startup = bundle.Components.Single(c => c.Attributes.Values["Cgroup"] == "Startup");
			Assert.Equal("Device", startup.Attributes.Values["Cclass"]);
			var hal = bundle.Components.Single(c => c.Attributes.Values["Cgroup"] == "HAL");
			// HAL sets Cclass itself, so its Driver overrides the bundle's Device.
			Assert.Equal("Driver", hal.Attributes.Values["Cclass"]);

			var api = Assert.Single(pack.Apis);
			// The API key prints as Cclass/Cgroup. exclusive='1' reads as true, and Capiversion
			// gives Version2.
			Assert.Equal("Driver/USART", api.Key.ToString());
			Assert.True(api.Exclusive);
			Assert.Equal("2.3", api.Version2);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
