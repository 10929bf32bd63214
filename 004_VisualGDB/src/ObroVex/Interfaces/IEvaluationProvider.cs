namespace ObroVex.Interfaces
{
	/// <summary>
	/// Marks the provider of the evaluation models, whose models the model list shows with the
	/// evaluation icon.
	/// </summary>
	public interface IEvaluationProvider
	{
	}
}
