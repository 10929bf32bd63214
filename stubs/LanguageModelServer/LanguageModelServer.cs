// Stand-in for the language-model server (an outside chat-completion service that cannot be had
// here). It listens on this machine only and offers no models: a model list is empty, and a chat
// request is answered with the service's error that no language model is available, as a streamed
// error chunk when the request asks for streaming and as an error status otherwise. It gives no
// replies of its own. Point an AI endpoint's URL at it (http://localhost:PORT/).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanguageModelServer
{
	public class LanguageModelServer : IDisposable
	{
		public const string NoModelMessage = "No language model is available on this server";

		readonly HttpListener _Listener = new HttpListener();
		readonly Thread _Thread;

		public readonly int Port;

		public string URL => "http://localhost:" + Port + "/";

		/// <summary>
		/// Port 0 takes a free port.
		/// </summary>
		public LanguageModelServer(int port = 0)
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}

			Port = port;
			_Listener.Prefixes.Add(URL);
			_Listener.Start();
			_Thread = new Thread(Serve) { IsBackground = true, Name = "Language model server stand-in" };
			_Thread.Start();
		}

		void Serve()
		{
			while (_Listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _Listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}

				try
				{
					Answer(context);
				}
				catch (Exception)
				{
				}
			}
		}

		static void Answer(HttpListenerContext context)
		{
			string body = "";
			if (context.Request.HasEntityBody)
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					body = reader.ReadToEnd();

			var error = "{\"error\":{\"message\":\"" + NoModelMessage + "\",\"type\":\"model_not_found\"}}";
			string reply;
			if (context.Request.HttpMethod == "GET")
			{
				reply = "{\"object\":\"list\",\"data\":[]}";
				context.Response.ContentType = "application/json";
			}
			else if (body.Replace(" ", "").Contains("\"stream\":true"))
			{
				reply = "data: " + error + "\n\ndata: [DONE]\n\n";
				context.Response.ContentType = "text/event-stream";
			}
			else
			{
				reply = error;
				context.Response.StatusCode = 404;
				context.Response.ContentType = "application/json";
			}

			var bytes = Encoding.UTF8.GetBytes(reply);
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		public void Dispose()
		{
			_Listener.Close();
		}

		static void Main(string[] args)
		{
			using (var server = new LanguageModelServer(args.Length > 0 ? int.Parse(args[0]) : 0))
			{
				Console.WriteLine("Language model server stand-in (no models) at " + server.URL + "; press Enter to stop");
				Console.ReadLine();
			}
		}
	}
}
