/*
 * Exception thrown when a PTY request fails, wrapping the libssh2 error and naming the SSH delay
 * settings to adjust.
 */
using System;

public class PtyRequestException : Exception
{
  internal PtyRequestException(Libssh2Error error)
    : base("SSH PTY request failed (" + error.Message + "). Try increasing minimal delay between PTY requests and the extra PTY request delay under Tools->Options->VisualGDB->General->SSH.", error)
  {
  }
}
