using System;
using System.IO;
using System.Linq;
using Xunit;

public class PicoSdkHintsTests
{
	// The Pico project finds a PIO file's header statement by TryCreate(...).Name and inserts
	// CreateGenerateHeaderCommand when there is none: the statement it writes must be found again.
	[Fact]
	public void FindsTheHeaderStatementItWrites()
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		string file = Path.Combine(dir, "CMakeLists.txt");
		try
		{
			File.WriteAllText(file, "add_executable(blink main.c)\nPICO_GENERATE_PIO_HEADER(blink ws2812.pio)\n");
			var document = new CMakeDocument(new FileDocumentServices(), new FileLocation(file));

			Assert.Null(PioHeaderGenerator.TryCreate(document.Statements.First()));
			PioHeaderGenerator existing = PioHeaderGenerator.TryCreate(document.Statements.Last());
			Assert.Equal("ws2812.pio", existing.Name);
			Assert.Equal("blink", existing.PioFile);

			document.InsertStatement2(InsertPosition.After, document.Statements.Last(), PioHeaderGenerator.CreateGenerateHeaderCommand("blink", "uart rx.pio"), out int line);
			Assert.Equal("uart rx.pio", document.Statements.Select(PioHeaderGenerator.TryCreate).Single(x => x != null && x.Name != "ws2812.pio").Name);
			Assert.Equal("pico_generate_pio_header(blink \"uart rx.pio\")", File.ReadAllLines(file)[line]);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
