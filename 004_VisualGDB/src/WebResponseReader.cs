/*
 * ResponseStream wraps a WebResponse's body stream, reports the response's ContentLength as
 * Length, and closes the response when the stream is disposed.
 */
using System.Net;

public partial class WebResponseReader
{
	private partial class ResponseStream : WrappedStream
	{
		protected override void Dispose(bool disposing)
		{
			// The base wrapper is disposed first, and the response is closed only on explicit
			// disposal.
			base.Dispose(disposing);
			if (disposing)
			{
				response.Close();
			}
		}

		public override long Length => response.ContentLength;

		public ResponseStream(WebResponse response)
			: base(response.GetResponseStream(), true)
		{
			this.response = response;
		}
	}
}
