using System.Xml.Serialization;

namespace LanlaLix.Logic
{
	/// <summary>
	/// A descriptor read from a plug-in folder. BaseDirectory is that folder; it is set after
	/// loading and is not part of the file.
	/// </summary>
	public abstract class ProfileWithBaseDir
	{
		[XmlIgnore]
		public string BaseDirectory;
	}
}
