using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ManagedLibSSH2.Connections
{
	/// <summary>
	/// The public half of a key pair as one line of an OpenSSH authorized_keys file:
	/// "ssh-rsa|ssh-dss &lt;base64 key blob&gt; &lt;comment&gt;".
	/// </summary>
	public static class OpenSSHPublicKey
	{
		public static string Format(AsymmetricAlgorithm key, string comment)
		{
			var blob = new MemoryStream();
			string algorithm;
			if (key is RSA rsa)
			{
				var p = rsa.ExportParameters(false);
				algorithm = "ssh-rsa";
				WriteString(blob, Encoding.ASCII.GetBytes(algorithm));
				WriteMPInt(blob, p.Exponent);
				WriteMPInt(blob, p.Modulus);
			}
			else if (key is DSA dsa)
			{
				var p = dsa.ExportParameters(false);
				algorithm = "ssh-dss";
				WriteString(blob, Encoding.ASCII.GetBytes(algorithm));
				WriteMPInt(blob, p.P);
				WriteMPInt(blob, p.Q);
				WriteMPInt(blob, p.G);
				WriteMPInt(blob, p.Y);
			}
			else
				throw new NotSupportedException("Unsupported key type: " + key?.GetType().Name);

			string line = algorithm + " " + Convert.ToBase64String(blob.ToArray());
			if (!string.IsNullOrEmpty(comment))
				line += " " + comment;
			return line;
		}

		static void WriteString(Stream stream, byte[] data)
		{
			stream.WriteByte((byte)(data.Length >> 24));
			stream.WriteByte((byte)(data.Length >> 16));
			stream.WriteByte((byte)(data.Length >> 8));
			stream.WriteByte((byte)data.Length);
			stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// An unsigned big-endian number as an SSH mpint: leading zeros dropped, one zero byte
		/// added where the top bit is set.
		/// </summary>
		static void WriteMPInt(Stream stream, byte[] value)
		{
			int start = 0;
			while (start < value.Length && value[start] == 0)
				start++;
			bool pad = start < value.Length && (value[start] & 0x80) != 0;
			var data = new byte[value.Length - start + (pad ? 1 : 0)];
			Array.Copy(value, start, data, pad ? 1 : 0, value.Length - start);
			WriteString(stream, data);
		}
	}
}
