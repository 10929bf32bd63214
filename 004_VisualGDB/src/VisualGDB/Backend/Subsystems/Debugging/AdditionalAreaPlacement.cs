using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Where an additional memory area (such as the static trace programs) is placed.
	/// </summary>
	[XmlInclude(typeof(AfterSection))]
	public abstract class AdditionalAreaPlacement
	{
		/// <summary>
		/// Right after the named section. Sections no more than SectionGap bytes apart count as
		/// one contiguous block.
		/// </summary>
		public class AfterSection : AdditionalAreaPlacement
		{
			public string SectionName;
			public int SectionGap = 256;
		}
	}
}
