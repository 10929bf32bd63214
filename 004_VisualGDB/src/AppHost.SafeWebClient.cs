using System;
using System.Net;

public static partial class AppHost
{
	/// <summary>
	/// The web client that CreateWebClient makes: a WebClient that can ask the server for a file
	/// only when it changed after a given time (the 016 language service's catalog download: a 304
	/// Not Modified answer comes back as a WebException).
	/// </summary>
	public class SafeWebClient : WebClient
	{
		DateTime? _IfModifiedSince;

		public void SetIfModifiedSince(DateTime time)
		{
			_IfModifiedSince = time;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (_IfModifiedSince.HasValue && request is HttpWebRequest httpRequest)
				httpRequest.IfModifiedSince = _IfModifiedSince.Value;
			return request;
		}
	}
}
