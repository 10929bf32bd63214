using System.Collections.Generic;
using System.Linq;
using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// The prompts that the user sent before (AIEngine.PromptModel), for the prompt lookup and the
	/// error-fixing prompt: the user messages of the model runs in the engine's chat log, and the
	/// requests of the engine's sessions that were sent with build errors attached.
	/// </summary>
	public class PromptModel
	{
		readonly AIEngine _Engine;

		internal PromptModel(AIEngine engine)
		{
			_Engine = engine;
		}

		/// <summary>
		/// The prompts of the logged model runs, the newest first, each once.
		/// </summary>
		public string[] RecentPrompts
		{
			get
			{
				var result = new List<string>();
				foreach (var request in _Engine.ChatLog.Requests.Reverse())
				{
					var prompt = request.Messages?.OfType<TextChatMessage>().FirstOrDefault(m => m.Origin == ChatMessageOrigin.User)?.Text;
					if (!string.IsNullOrWhiteSpace(prompt) && !result.Contains(prompt))
						result.Add(prompt);
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// The prompt of the newest session step that was sent with build errors attached,
		/// preferring the steps started from the document's file; null when there is none.
		/// </summary>
		public string GetErrorFixingPrompt(IDocumentHost host)
		{
			var candidates = _Engine.Observers.ActiveSessions
				.Where(s => s.AttachedErrors > 0 && !string.IsNullOrEmpty(s.LastRequest?.OriginalUserPrompt))
				.OrderByDescending(s => s.StartTime)
				.ToArray();
			var path = host?.Options?.Path ?? default(ZalmeZa.Documents.DocumentPath);
			var match = candidates.FirstOrDefault(s => path.IsValid && s.LastRequest.PrimaryFile == path) ?? candidates.FirstOrDefault();
			return match?.LastRequest.OriginalUserPrompt;
		}
	}
}
