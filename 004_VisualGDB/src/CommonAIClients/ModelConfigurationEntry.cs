using System.Xml.Serialization;
using BSPEngine;

namespace CommonAIClients
{
	/// <summary>
	/// A setting of a model run that a service profile defines: the value given for its ID is
	/// written into the request body at JSONPath, for the models that ModelRegex matches (all
	/// models when it is not set).
	/// </summary>
	[XmlInclude(typeof(Int)), XmlInclude(typeof(String)), XmlInclude(typeof(OptionalBool))]
	public abstract class ModelConfigurationEntry
	{
		public string ID;
		public string JSONPath;
		public SerializableRegularExpression ModelRegex;

		/// <summary>
		/// Always sent: the given value, or DefaultValue when none is given.
		/// </summary>
		public class Int : ModelConfigurationEntry
		{
			public int DefaultValue;
		}

		/// <summary>
		/// Sent when a value or a DefaultValue is there; a JSONPath ending in "[]" sends it as a
		/// list of one.
		/// </summary>
		public class String : ModelConfigurationEntry
		{
			public string DefaultValue;
		}

		/// <summary>
		/// Sent only when a value is given; Invert sends the opposite.
		/// </summary>
		public class OptionalBool : ModelConfigurationEntry
		{
			public bool Invert;
		}
	}
}
