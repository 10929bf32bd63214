using System.Collections.Generic;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// What a model run is asked for: the model, the text its progress is shown with (null shows
	/// "&lt;model&gt; is running"), and the values of the model's configuration entries by their
	/// IDs.
	/// </summary>
	public class ModelRunInfo
	{
		public string ModelName;
		public string ProgressString;
		public IDictionary<string, string> Parameters;
	}
}
