using System.Linq;
using System.Xml.Serialization;

namespace CppEngine
{
	/// <summary>
	/// The code analyzer options of a project, stored with its CodeSense settings: the arguments that
	/// turn the analyzer on are added to the compiler flags that CodeSense parses the sources with.
	/// </summary>
	public struct CodeAnalyzerSettings
	{
		/// <summary>
		/// The analyzer arguments; null when the project does not set any.
		/// </summary>
		public string[] Arguments;

		[XmlIgnore]
		public bool Valid => Arguments != null;

		/// <summary>
		/// The given flags followed by the analyzer arguments.
		/// </summary>
		public string[] AppendTo(string[] flags) => flags.Concat(Arguments ?? new string[0]).ToArray();
	}
}
