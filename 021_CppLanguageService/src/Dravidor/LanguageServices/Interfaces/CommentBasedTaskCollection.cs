using System;
using System.Collections.Generic;

namespace Dravidor.LanguageServices.Interfaces
{
	/// <summary>
	/// Marked serializable so instances can be passed and stored by binary or remoting
	/// serialization.
	/// </summary>
	[Serializable]
	public class CommentBasedTaskCollection
	{
		public string FilePath;
		public DateTime Timestamp;
		public bool Matched;
		/// <summary>
		/// Initialized here so an empty result has no tasks rather than null.
		/// </summary>
		public List<Task> Tasks = new List<Task>();

		[Serializable]
		public struct Task
		{
			public string Text;
			public int Line;
			public int Character;
		}
	}
}
