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
		/// <summary>
		/// The model as its progress is shown to the user.
		/// </summary>
		public string DisplayName;

		public ModelRunInfo()
		{
		}

		/// <summary>
		/// A run of a configured model with the values of its configuration entries.
		/// </summary>
		public ModelRunInfo(Engine.LanguageModelSetup setup)
		{
			ModelName = setup.Key.ModelID;
			DisplayName = setup.DisplayName ?? setup.Key.ModelID;
			Parameters = new Dictionary<string, string>();
			foreach (var p in setup.Parameters ?? new Engine.LanguageModelSetup.ModelParameter[0])
				Parameters[p.ID] = p.Value;
		}
	}
}
