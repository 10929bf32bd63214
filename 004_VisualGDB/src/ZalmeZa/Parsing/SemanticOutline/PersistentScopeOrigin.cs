using System.Xml.Serialization;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Why a scope was added to an AI request: found by following references, flagged by an
	/// actionable reference, created by the model, named by a tag in the prompt, or discovered while
	/// the model worked.
	/// </summary>
	[XmlInclude(typeof(DeterministicReference))]
	[XmlInclude(typeof(ActionableReference))]
	[XmlInclude(typeof(AICreatedSymbol))]
	[XmlInclude(typeof(PromptTag))]
	[XmlInclude(typeof(ModelDrivenDiscovery))]
	public abstract class PersistentScopeOrigin
	{
		public class DeterministicReference : PersistentScopeOrigin
		{
		}

		public class ActionableReference : PersistentScopeOrigin
		{
		}

		public class AICreatedSymbol : PersistentScopeOrigin
		{
		}

		public class PromptTag : PersistentScopeOrigin
		{
			public string Tag;
		}

		public class ModelDrivenDiscovery : PersistentScopeOrigin
		{
		}
	}
}
