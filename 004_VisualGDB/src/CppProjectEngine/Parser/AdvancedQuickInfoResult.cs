namespace CppProjectEngine.Parser
{
	/// <summary>
	/// The tooltip that a quick-info request found: what to show (GetValue: a WPF element or a
	/// text) and the span it applies to, as an offset and length within the trigger line.
	/// </summary>
	public interface AdvancedQuickInfoResult
	{
		int StartOffset { get; }

		int Length { get; }

		object GetValue();
	}
}
