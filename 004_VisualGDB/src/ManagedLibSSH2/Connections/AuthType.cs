/*
 * SSH authentication kinds and public key types, where Auto is one option.
 */
using MeldeTia;
using MeldeTia.Text;

namespace ManagedLibSSH2.Connections
{
	public enum AuthType
	{
		Password,
		PublicKey,
		OpenSSHKey,
	}

	public enum PublicKeyType
	{
		Auto,
		RSA,
		DSA,
	}
}
