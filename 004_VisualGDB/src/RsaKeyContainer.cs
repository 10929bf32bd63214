using System.Security.Cryptography;

/// <summary>
/// Opens the RSA key pair kept under a name in the user's key containers (PasswordProtector
/// encrypts stored passwords with it).
/// </summary>
internal static class RsaKeyContainer
{
	/// <summary>
	/// The key pair of the named container, created with the given size on first use; with
	/// persistKey it stays in the container after the provider is released. Null when the container
	/// exists but cannot be opened.
	/// </summary>
	public static RSACryptoServiceProvider Open(string keyContainerName, int keySize, bool persistKey)
	{
		try
		{
			var parameters = new CspParameters { KeyContainerName = keyContainerName };
			return new RSACryptoServiceProvider(keySize, parameters) { PersistKeyInCsp = persistKey };
		}
		catch (CryptographicException)
		{
			return null;
		}
	}
}
