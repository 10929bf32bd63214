using System.IO;
using System.Net;
using System.Text;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// Sends the requests of an AI service client over HTTP: a request with a body is a POST of
	/// JSON, one without a body a GET.
	/// </summary>
	public class HttpTransport
	{
		/// <summary>
		/// The stream of the response body; an error status throws with the text the service sent
		/// back.
		/// </summary>
		public Stream Send(HttpRequest request)
		{
			var webRequest = (HttpWebRequest)WebRequest.Create(request.URL);
			foreach (var header in request.Headers)
				webRequest.Headers[header.Name] = header.Value;

			if (request.Body == null)
				webRequest.Method = "GET";
			else
			{
				webRequest.Method = "POST";
				webRequest.ContentType = "application/json";
				var body = Encoding.UTF8.GetBytes(request.Body);
				using (var stream = webRequest.GetRequestStream())
					stream.Write(body, 0, body.Length);
			}

			try
			{
				return webRequest.GetResponse().GetResponseStream();
			}
			catch (WebException ex) when (ex.Response != null)
			{
				string details;
				using (var reader = new StreamReader(ex.Response.GetResponseStream()))
					details = reader.ReadToEnd();
				throw new WebException(ex.Message + "\r\n" + details, ex, ex.Status, ex.Response);
			}
		}
	}
}
