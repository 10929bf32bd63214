using System.IO;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// What a model run talks to: it sends the requests, receives the reply text as it arrives,
	/// and reports the progress of the run.
	/// </summary>
	public interface IHttpRequestContext
	{
		/// <summary>
		/// The response body of the request; the caller disposes it.
		/// </summary>
		Stream ExecuteGetRequest(HttpRequest request);
		/// <summary>
		/// Receives reply text: streamed chunks with 0, the whole reply of a run that did not
		/// stream with -1.
		/// </summary>
		void CallbackHandler(string text, int kind);
		/// <summary>
		/// May be null.
		/// </summary>
		IModelRunProgress LiveTraceManager { get; }
	}
}
