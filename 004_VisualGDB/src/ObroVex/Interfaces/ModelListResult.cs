namespace ObroVex.Interfaces
{
	/// <summary>
	/// The models a service offers, newest first; Error, when set, tells why the list is
	/// incomplete.
	/// </summary>
	public class ModelListResult
	{
		public readonly ModelDescriptor[] Models;
		public readonly string Error;

		public ModelListResult(ModelDescriptor[] models, string error)
		{
			Models = models ?? new ModelDescriptor[0];
			Error = error;
		}
	}
}
