using GalleRio;
using System;
using System.Security.Cryptography;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Represents an exception that is thrown when the SSH connection was canceled by the user.
	/// </summary>
	/// <seealso cref="System.OperationCanceledException" />
	public class SSHConnectionCanceledException : OperationCanceledException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SSHConnectionCanceledException"/> class.
		/// </summary>
		public SSHConnectionCanceledException()
		{
		}
	}
}
