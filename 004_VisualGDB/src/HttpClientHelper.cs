/*
 * Wraps a web response's body stream so that disposing the stream also closes the response, and
 * reports the response's content length.
 */
using System.Net;

public partial class HttpClientHelper
{
    private partial class HttpResponseStream : ForwardingStream
    {
        public HttpResponseStream(WebResponse response) : base(response.GetResponseStream(), true)
        {
            _response = response;
        }

        protected override void Dispose(bool disposing)
        {
            // The wrapped stream is disposed first; the response is closed only on an explicit
            // Dispose, not from a finalizer.
            base.Dispose(disposing);
            if (disposing)
                _response.Close();
        }

        public override long ContentLength => _response.ContentLength;
    }
}
