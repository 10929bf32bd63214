using System;
using System.Net;

/// <summary>
/// Asks a web server about a file before the program downloads it.
/// </summary>
public class ProfileUpdater
{
	/// <summary>
	/// The size of the file at the URL, following redirections; finalUrl is where it ends up.
	/// -1 with a null finalUrl when the server cannot be reached or refuses; -1 with the URL when
	/// the server gives no size.
	/// </summary>
	public long GetURLSize(string url, out string finalUrl)
	{
		finalUrl = null;
		try
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "HEAD";
			request.AllowAutoRedirect = true;
			request.Proxy = AppHost.SystemProxy;
			using (var response = (HttpWebResponse)request.GetResponse())
			{
				finalUrl = response.ResponseUri.ToString();
				return response.ContentLength;
			}
		}
		catch (WebException)
		{
			return -1;
		}
	}
}
