using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// Sets up signing in with a key: makes an RSA key pair (or takes the key file the connection
	/// already uses), adds its public key to ~/.ssh/authorized_keys on the machine and switches the
	/// saved connection to the key.
	/// </summary>
	public class CreateOrModifyPublicKeyForm : Form
	{
		readonly SSHSession _Session;
		readonly SSHConnectionSettings _Settings;
		readonly TextBox _KeyFile = new TextBox { Dock = DockStyle.Fill };
		readonly Label _Status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };

		public CreateOrModifyPublicKeyForm(SSHSession session, SSHConnectionSettings settings)
		{
			_Session = session;
			_Settings = settings;
			Text = "Set up public key authentication";
			ClientSize = new Size(520, 120);
			StartPosition = FormStartPosition.CenterParent;
			_KeyFile.Text = !string.IsNullOrEmpty(settings?.ExplicitKeyFile) ? settings.ExplicitKeyFile
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_rsa_" + SSHConnectionSettings.StripPortNumber(settings?.HostName ?? "host").Replace(':', '_'));
			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(6) };
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			table.Controls.Add(new Label { Text = "Private key file:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
			table.Controls.Add(_KeyFile, 1, 0);
			table.Controls.Add(_Status, 0, 1);
			table.SetColumnSpan(_Status, 2);
			var ok = new Button { Text = "Set up", AutoSize = true, Anchor = AnchorStyles.Right };
			ok.Click += (s, e) => Run();
			table.Controls.Add(ok, 1, 2);
			Controls.Add(table);
			AcceptButton = ok;
		}

		void Run()
		{
			try
			{
				string keyFile = _KeyFile.Text;
				string publicKey;
				if (File.Exists(keyFile + ".pub"))
					publicKey = File.ReadAllText(keyFile + ".pub").Trim();
				else
				{
					using (var rsa = new RSACryptoServiceProvider(2048))
					{
						var p = rsa.ExportParameters(true);
						Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
						File.WriteAllText(keyFile, ToPem(p));
						publicKey = ToOpenSSHPublicKey(p, Environment.UserName + "@" + Environment.MachineName);
						File.WriteAllText(keyFile + ".pub", publicKey + "\n");
					}
				}
				string command = "mkdir -p ~/.ssh && chmod 700 ~/.ssh && echo " + SSHSession.QuoteArgument(publicKey) + " >> ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys";
				if (_Session.RunCommandAndGetOutput(command, true, null) == null)
					throw new Exception("Failed to add the key to ~/.ssh/authorized_keys");
				if (_Settings != null)
				{
					_Settings.AuthenticationType = AuthType.PublicKey;
					_Settings.ExplicitKeyFile = keyFile;
					if (_Settings.FileName != null || _Settings.SaveCallback != null)
						_Settings.Save();
				}
				_Status.Text = "The key is set up; the next connections sign in with " + keyFile;
			}
			catch (Exception ex)
			{
				_Status.Text = ex.Message;
			}
		}

		/// <summary>
		/// The public key line of authorized_keys: "ssh-rsa", then the key as SSH strings and
		/// multi-precision integers (RFC 4253), in base64.
		/// </summary>
		public static string ToOpenSSHPublicKey(RSAParameters p, string comment)
		{
			using (var ms = new MemoryStream())
			{
				WriteSshString(ms, Encoding.ASCII.GetBytes("ssh-rsa"));
				WriteSshString(ms, Unsigned(p.Exponent));
				WriteSshString(ms, Unsigned(p.Modulus));
				return "ssh-rsa " + Convert.ToBase64String(ms.ToArray()) + " " + comment;
			}
		}

		static void WriteSshString(Stream s, byte[] data)
		{
			s.WriteByte((byte)(data.Length >> 24));
			s.WriteByte((byte)(data.Length >> 16));
			s.WriteByte((byte)(data.Length >> 8));
			s.WriteByte((byte)data.Length);
			s.Write(data, 0, data.Length);
		}

		/// <summary>
		/// A leading zero byte keeps a number whose top bit is set positive.
		/// </summary>
		static byte[] Unsigned(byte[] bigEndian)
		{
			if (bigEndian.Length > 0 && (bigEndian[0] & 0x80) != 0)
			{
				var result = new byte[bigEndian.Length + 1];
				Array.Copy(bigEndian, 0, result, 1, bigEndian.Length);
				return result;
			}
			return bigEndian;
		}

		/// <summary>
		/// The private key as a PKCS#1 "RSA PRIVATE KEY" PEM file.
		/// </summary>
		public static string ToPem(RSAParameters p)
		{
			using (var body = new MemoryStream())
			{
				foreach (var n in new[] { new byte[] { 0 }, p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ })
					WriteDer(body, 0x02, Unsigned(n));
				using (var seq = new MemoryStream())
				{
					WriteDer(seq, 0x30, body.ToArray());
					string b64 = Convert.ToBase64String(seq.ToArray(), Base64FormattingOptions.InsertLineBreaks);
					return "-----BEGIN RSA PRIVATE KEY-----\n" + b64.Replace("\r\n", "\n") + "\n-----END RSA PRIVATE KEY-----\n";
				}
			}
		}

		static void WriteDer(Stream s, byte tag, byte[] data)
		{
			s.WriteByte(tag);
			if (data.Length < 0x80)
				s.WriteByte((byte)data.Length);
			else
			{
				var len = BitConverter.GetBytes(data.Length);
				int count = data.Length > 0xFFFFFF ? 4 : data.Length > 0xFFFF ? 3 : data.Length > 0xFF ? 2 : 1;
				s.WriteByte((byte)(0x80 | count));
				for (int i = count - 1; i >= 0; i--)
					s.WriteByte(len[i]);
			}
			s.Write(data, 0, data.Length);
		}
	}
}
