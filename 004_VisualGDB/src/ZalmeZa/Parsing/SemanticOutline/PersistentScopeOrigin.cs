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
		/// <summary>
		/// How firmly the scope was asked for: an auxiliary scope is replaced under its key only by
		/// one of a stronger origin (Workspace2). References found by analysis are the weakest,
		/// then actionable ones, symbols that the model discovered, symbols that the AI created
		/// (they win over the deterministic references of the same symbol) and the user's prompt
		/// tags; a scope that the user added by hand has no origin and counts as 100.
		/// </summary>
		[XmlIgnore]
		public abstract int Strength { get; }

		public class DeterministicReference : PersistentScopeOrigin
		{
			public override int Strength => 10;
		}

		public class ActionableReference : PersistentScopeOrigin
		{
			public override int Strength => 20;
		}

		public class AICreatedSymbol : PersistentScopeOrigin
		{
			public override int Strength => 40;
		}

		public class PromptTag : PersistentScopeOrigin
		{
			public string Tag;

			public override int Strength => 50;
		}

		public class ModelDrivenDiscovery : PersistentScopeOrigin
		{
			public override int Strength => 30;
		}
	}
}
