using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// How much of each memory of the device a built program takes, section by section.
/// </summary>
public class MemoryUtilizationReport
{
	/// <summary>
	/// The FLASH and RAM regions were guessed from the sections, as neither the device nor the
	/// project declared them.
	/// </summary>
	public bool ContainsGuessedMemoryAddresses;
	public MemoryUtilization[] Memories;

	public class MemoryUtilization
	{
		public string MemoryName;
		public ulong Total;
		public ulong Used;
		public bool HideFromNormalView;
		public ExtensionRecord Extension;
		public List<SectionRecord> Sections = new List<SectionRecord>();

		public class ExtensionRecord
		{
			public ulong BaseAddress;
		}

		public class SectionRecord
		{
			public string Name;
			public ulong Address;
			public ulong Size;
			/// <summary>
			/// The section is counted here by its load address (its initial contents), not by
			/// the address it runs from.
			/// </summary>
			public bool IsLoadView;
		}

		/// <summary>
		/// Counts a section in this memory. A section without contents in the file (.bss) takes
		/// no room at its load address.
		/// </summary>
		public void AttachSection(ElfBase.ImageSection section, bool loadView)
		{
			if (loadView && !section.HasContents)
				return;
			Sections.Add(new SectionRecord
			{
				Name = section.Name,
				Address = loadView ? section.LoadAddress.GetValueOrDefault() : section.Address,
				Size = section.BaseSize,
				IsLoadView = loadView
			});
			Used += section.BaseSize;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}/{2}", MemoryName, Used, Total);
		}
	}
}
