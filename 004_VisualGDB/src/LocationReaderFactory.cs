using System;

/// <summary>
/// Opens the location lists of a file and decodes the DWARF expressions that the location and
/// frame readers meet; errors they cannot act on are reported here.
/// </summary>
public class LocationReaderFactory
{
	public virtual void ReportError(Exception ex, string message)
	{
		Diagnostics2.Log.Error(ex, message);
	}

	/// <summary>
	/// The location lists of the file: .debug_loclists for DWARF 5 units, .debug_loc otherwise;
	/// null when the file has no such section.
	/// </summary>
	public virtual LocationListSection OpenLocationLists(DwarfReader image, int addressSize, bool isDwarf5)
	{
		var stream = image.OpenSectionStream(isDwarf5 ? DwarfReader.SectionNameDebugLoclists : DwarfReader.SectionNameDebugLoc, false);
		if (stream == null)
			return null;
		return new LocationListSection(stream, addressSize, isDwarf5, image.IsBigEndian, image.CreateAddressReader());
	}

	public virtual DwarfExpression Decode(byte[] program, CompilationUnit.CompileUnitHeader header, bool bigEndian)
	{
		return DwarfExpression.Decode(program, header.AddressSize, header.Is64BitFormat, bigEndian);
	}
}
