using System;
using System.IO;
using System.Security.Cryptography;

namespace ManagedLibSSH2.Connections
{
	/// <summary>
	/// The program's own SSH key pairs, one per key type, kept in the SSHKeys folder of its data
	/// directory. A key that is asked for and not there yet is made on first use.
	/// </summary>
	public class SshKeyStore
	{
		public static readonly SshKeyStore Instance = new SshKeyStore(Path.Combine(AppHost.DataDirectory, "SSHKeys"));

		public readonly string Directory;
		readonly object _Lock = new object();

		public SshKeyStore(string directory)
		{
			Directory = directory;
		}

		string GetKeyFile(PublicKeyType type)
		{
			switch (type)
			{
				case PublicKeyType.DSA:
					return Path.Combine(Directory, "id_dsa.key");
				case PublicKeyType.RSA:
				case PublicKeyType.Auto:
					return Path.Combine(Directory, "id_rsa.key");
				default:
					throw new ArgumentException("Unknown key type: " + type);
			}
		}

		/// <summary>
		/// The stored key pair of this type (Auto means RSA); null when there is none and
		/// createIfMissing is false.
		/// </summary>
		public AsymmetricAlgorithm GetKey(PublicKeyType type, bool createIfMissing)
		{
			string file = GetKeyFile(type);
			lock (_Lock)
			{
				AsymmetricAlgorithm key = type == PublicKeyType.DSA ? new DSACryptoServiceProvider(1024) : new RSACryptoServiceProvider(2048);
				if (File.Exists(file))
				{
					((ICspAsymmetricAlgorithm)key).ImportCspBlob(File.ReadAllBytes(file));
					return key;
				}
				if (!createIfMissing)
				{
					key.Dispose();
					return null;
				}
				System.IO.Directory.CreateDirectory(Directory);
				File.WriteAllBytes(file, ((ICspAsymmetricAlgorithm)key).ExportCspBlob(true));
				return key;
			}
		}
	}
}
