/*
 * Holds one SSH connection profile and saves it as XML with XmlSerializer, unless a SaveCallback
 * takes over that step. Members marked XmlIgnore stay in memory only. UpdateLastConnectionTime
 * stamps the time and then calls Save. Profiles are compared with IsEquivalentToExceptPassword,
 * and host names with HostNamesEqual, which ignores a ':port' suffix and letter case.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using Dravidor;
using System.Security.Cryptography;

namespace VisualTTY
{
	public class SSHConnectionSettings
	{
		public string HostName { get; set; }
		public string UserName { get; set; }
		public AuthType AuthenticationType { get; set; }
		public string ExplicitKeyFile { get; set; }
		public string ProxyAuth { get; set; }
		public string ProxyServer { get; set; }
		public int ProxyPort { get; set; }
		public bool EnableCompression { get; set; }
		public bool EmulateSCPWithCat;
		public byte[] EncryptedSavedPassword;
		public bool AutoConfirmSudo;
		public int IconIndex;
		public string Icon;
		public bool EnableOnTheFlyTAR { get; set; } = true;
		public ManagedLibSSH2.PublicKeyType KeyType;
		public string ConnectionAlias { get; set; }
		public bool SuppressKeyMismatchWarning { get; set; }
		public int KeepaliveInterval { get; set; }
		
		public bool SuppressAutoProbing { get; set; }

		[XmlIgnore]
		public string FileName;

		[XmlIgnore]
		public Action<SSHConnectionSettings> SaveCallback;

		[XmlIgnore]
		public bool BypassHostKeyCheck;

		/// <summary>
		/// Compares only the twelve fields checked below, with strings matched case-sensitively.
		/// The password, icon, key type, SCP, sudo, probing, sharing and time fields are ignored,
		/// and a null argument throws.
		/// </summary>
		public bool IsEquivalentToExceptPassword(SSHConnectionSettings settings)
		{
			if (settings.HostName != HostName)
				return false;
			if (settings.UserName != UserName)
				return false;
			if (settings.AuthenticationType != AuthenticationType)
				return false;
			if (settings.ExplicitKeyFile != ExplicitKeyFile)
				return false;
			if (settings.ProxyAuth != ProxyAuth)
				return false;
			if (settings.ProxyServer != ProxyServer)
				return false;
			if (settings.ProxyPort != ProxyPort)
				return false;
			if (settings.EnableCompression != EnableCompression)
				return false;
			if (settings.EnableOnTheFlyTAR != EnableOnTheFlyTAR)
				return false;
			if (settings.ConnectionAlias != ConnectionAlias)
				return false;
			if (settings.SuppressKeyMismatchWarning != SuppressKeyMismatchWarning)
				return false;
			if (settings.KeepaliveInterval != KeepaliveInterval)
				return false;
			return true;
		}
		public override string ToString()
		{
			return UserName + "@" + HostName;
		}

		public void Save()
		{
			// A callback replaces file saving completely, so FileName is not checked and no file
			// is written.
			if(SaveCallback!=null)
			{
				SaveCallback(this);
				return;
			}

			if (FileName == null)
				throw new InvalidOperationException("Cannot save SSH connection settings without a file name");

			XmlSerializer ser = new XmlSerializer(typeof(SSHConnectionSettings));
			try
			{
				// A failure here is ignored, and File.Create below then raises the error if the
				// path is still unusable.
				Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			}
			catch
			{
			}

			// File.Create overwrites any existing file; the directory was forced above.
			using (var fs = File.Create(FileName))
				ser.Serialize(fs, this);
		}

		public static string StripPortNumber(string hostWithPort)
		{
			if (hostWithPort == null)
				return null;

			// Only the first colon counts, so 'host:22' gives 'host', and text with no colon is
			// returned unchanged.
			int idx = hostWithPort.IndexOf(':');
			if (idx == -1)
				return hostWithPort;
			else
				return hostWithPort.Substring(0, idx);
		}

		public static bool HostNamesEqual(string hostWithPort1, string hostWithPort2)
		{
			// Two nulls compare equal, and 'Server:22' matches 'server'.
			return StringComparer.InvariantCultureIgnoreCase.Compare(StripPortNumber(hostWithPort1), StripPortNumber(hostWithPort2)) == 0;
		}

		[XmlIgnore]
		public string DisplayName
		{
			get
			{
				// An empty alias falls back to user@host, the same text as ToString.
				if (!string.IsNullOrEmpty(ConnectionAlias))
					return ConnectionAlias;
				else
					return UserName + "@" + HostName;
			}
		}

		/// <summary>
		/// Holds a file-time value set by UpdateLastConnectionTime.
		/// </summary>
		public long LastConnectionTime;
		public bool IsShared;

		public void UpdateLastConnectionTime()
		{
			LastConnectionTime = DateTime.Now.ToFileTime();
			// Saving is skipped without a file name, even if a SaveCallback is set, and any save
			// error is swallowed so that only the in-memory time changes.
			try
			{
				if (!string.IsNullOrEmpty(FileName))
					Save();
			}
			catch
			{
			}
		}

		public SSHConnectionSettings CloneSlow()
		{
			// Builds an independent copy by writing this object to an XML string and reading it
			// back, which is slower than ShallowClone.
			return BSPEngine.XmlTools.LoadObjectFromString<SSHConnectionSettings>(BSPEngine.XmlTools.SaveObjectToString(this, new Type[0]), new Type[0]);
		}

		public SSHConnectionSettings ShallowClone()
		{
			// Copies field values only, so the EncryptedSavedPassword array and SaveCallback are
			// shared with the original.
			return (SSHConnectionSettings)this.MemberwiseClone();
		}
	}
}
