using ZalmeZa.Parsing.SemanticOutline;

namespace ObroVex.Session
{
	/// <summary>
	/// The scopes that a step pulled into the session beside the ones the user chose: symbols the
	/// AI model asked for by name, or the places that an impact analysis found. A step whose
	/// context was already explored by an impact analysis is not analyzed again.
	/// </summary>
	public class PulledScopeSummary
	{
		public PulledContextOrigin Origin;
		public PersistentScope[] DiscoveredScopes;

		public enum PulledContextOrigin
		{
			SymbolByName,
			ImpactAnalysis,
		}
	}
}
