using System;
using System.Collections.Generic;
using System.Net;

namespace GardaTec
{
	/// <summary>
	/// The web client of the IDE host's windows (AddIn.GuiHostImpl.WebClient): a WebClient whose
	/// HTTP requests each go through the handlers added to it before they are sent (the host sets
	/// the proxy with one).
	/// </summary>
	public class WebClientWrapper : WebClient
	{
		readonly List<Action<HttpWebRequest>> _RequestHandlers = new List<Action<HttpWebRequest>>();

		public void AddRequestHandler(Action<HttpWebRequest> handler)
		{
			lock (_RequestHandlers)
				_RequestHandlers.Add(handler);
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (request is HttpWebRequest httpRequest)
			{
				Action<HttpWebRequest>[] handlers;
				lock (_RequestHandlers)
					handlers = _RequestHandlers.ToArray();
				foreach (var handler in handlers)
					handler(httpRequest);
			}
			return request;
		}
	}
}
