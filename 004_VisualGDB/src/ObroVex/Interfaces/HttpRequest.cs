namespace ObroVex.Interfaces
{
	/// <summary>
	/// A request to an AI service: the URL, the JSON body (null for a request without one) and the
	/// headers.
	/// </summary>
	public class HttpRequest
	{
		public readonly string URL;
		public readonly string Body;
		public readonly HttpHeader[] Headers;

		public HttpRequest(string url, string body, HttpHeader[] headers)
		{
			URL = url;
			Body = body;
			Headers = headers ?? new HttpHeader[0];
		}

		public struct HttpHeader
		{
			public readonly string Name;
			public readonly string Value;
			/// <summary>
			/// The value holds a secret (the API key), so it is not shown in logs.
			/// </summary>
			public readonly bool IsSecret;

			public HttpHeader(string name, string value, bool isSecret)
			{
				Name = name;
				Value = value;
				IsSecret = isSecret;
			}

			public override string ToString() => Name + ": " + (IsSecret ? "***" : Value);
		}
	}
}
