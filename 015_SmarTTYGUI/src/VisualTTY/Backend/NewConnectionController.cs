/*
 * Backs a connection dialog by copying the settings into editable properties and decrypting any
 * saved password. Connect validates the input, applies the edits to a shallow clone and signs in
 * with it. Only after a successful sign-in does it copy the fields back to the original settings,
 * store or clear the protected password and record the connection. It then raises
 * CloseRequested(true). A failed sign-in goes to ReportException and leaves those fields of the
 * original as they were. Cancel raises CloseRequested(false).
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using Dravidor.GUI.Portable.Services;
using ManagedLibSSH2;
using SmarTTY.GUI;

namespace VisualTTY.Backend
{
	/// <summary>
	/// Behind the new-connection dialog: edits a copy of the connection settings, signs in with
	/// them (Connect), and on success keeps the session (CreatedSession), writes the settings back
	/// and saves them (with the password, encrypted for this user, if asked).
	/// </summary>
	public class NewConnectionController : INotifyPropertyChanged
	{
		readonly SSHConnectionSettings _Original;
		readonly CustomizationForSmarTTY _Customization;
		readonly PortableGUIService _GUIService;
		string _HostName, _UserName, _KeyFile;
		AuthType _AuthenticationType;

		public event PropertyChangedEventHandler PropertyChanged;
		public event Action<bool?> CloseRequested;
		public event Action<Exception> ReportException;

		public NewConnectionController(SSHConnectionSettings settings, CustomizationForSmarTTY customization, PortableGUIService guiService)
		{
			// With null settings a fresh object is used, so Settings and every later _Original
			// access stay non-null.
			_Original = settings ?? new SSHConnectionSettings();
			_Customization = customization;
			_GUIService = guiService;
			_HostName = _Original.HostName;
			_UserName = _Original.UserName;
			_KeyFile = _Original.ExplicitKeyFile;
			_AuthenticationType = _Original.AuthenticationType;
			// A password that cannot be decrypted shows as empty rather than failing construction.
			Password = DecryptSavedPassword(_Original) ?? "";
			// The box starts checked whenever encrypted bytes exist, even if they could not be
			// decrypted.
			SavePassword = _Original.EncryptedSavedPassword != null;
		}

		public string Title => _Customization?.Title ?? "New SSH connection";

		public string HostName { get => _HostName; set { _HostName = value; Raise(nameof(HostName)); } }
		public string UserName { get => _UserName; set { _UserName = value; Raise(nameof(UserName)); } }
		public string KeyFile { get => _KeyFile; set { _KeyFile = value; Raise(nameof(KeyFile)); } }
		public AuthType AuthenticationType { get => _AuthenticationType; set { _AuthenticationType = value; Raise(nameof(AuthenticationType)); } }
		public AuthType[] AuthenticationTypes { get; } = (AuthType[])Enum.GetValues(typeof(AuthType));
		public string Password { get; set; }
		public string Passphrase { get; set; }
		public bool SavePassword { get; set; }

		public SSHSession CreatedSession { get; private set; }
		public SSHConnectionSettings Settings => _Original;

		void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		/// <summary>
		/// The saved password of the settings, or null when none is saved or it cannot be
		/// decrypted (by another user).
		/// </summary>
		public static string DecryptSavedPassword(SSHConnectionSettings settings)
		{
			if (settings?.EncryptedSavedPassword == null)
				return null;
			try
			{
				// Current-user scope with no extra entropy, matching the Protect call in Connect;
				// the other user's data throws here.
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(settings.EncryptedSavedPassword, null, DataProtectionScope.CurrentUser));
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		public void BrowseForKeyFile()
		{
			var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select a private key file", FileName = KeyFile ?? "" };
			if (dlg.ShowDialog() == true)
				KeyFile = dlg.FileName;
		}

		/// <summary>
		/// Signs in; a refused password or key is reported as a SecurityException (so that the
		/// dialog lets the password be typed again), other failures as they are.
		/// </summary>
		public void Connect()
		{
			if (string.IsNullOrWhiteSpace(HostName) || string.IsNullOrWhiteSpace(UserName))
				throw new Exception("Please enter the host name and the user name.");
			// Edits go to a clone, so a refused sign-in changes nothing in the caller's settings.
			var settings = _Original.ShallowClone();
			settings.HostName = HostName.Trim();
			settings.UserName = UserName.Trim();
			settings.AuthenticationType = AuthenticationType;
			settings.ExplicitKeyFile = AuthenticationType == AuthType.Password ? null : KeyFile;
			SSHSession session;
			// The wait cursor is restored in finally on success and on every failure.
			var oldCursor = Mouse.OverrideCursor;
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// One secret is passed: the password for password sign-in, otherwise the key
				// file's passphrase.
				session = SSHSession.Connect(settings, AuthenticationType == AuthType.Password ? Password : Passphrase);
			}
			catch (Renci.SshNet.Common.SshAuthenticationException ex)
			{
				ReportException?.Invoke(new SecurityException(ex.Message, ex));
				return;
			}
			catch (Exception ex)
			{
				ReportException?.Invoke(ex);
				return;
			}
			finally
			{
				Mouse.OverrideCursor = oldCursor;
			}

			_Original.HostName = settings.HostName;
			_Original.UserName = settings.UserName;
			_Original.AuthenticationType = settings.AuthenticationType;
			_Original.ExplicitKeyFile = settings.ExplicitKeyFile;
			// The password is kept only for password sign-in with SavePassword set; any other case
			// erases a stored one, for example after switching to key sign-in.
			_Original.EncryptedSavedPassword = SavePassword && AuthenticationType == AuthType.Password
				? ProtectedData.Protect(Encoding.UTF8.GetBytes(Password ?? ""), null, DataProtectionScope.CurrentUser)
				: null;
			try
			{
				// Settings that already have a file or a save callback only get their time
				// updated; new ones are added to the store unless the customization turns that
				// off.
				if (_Original.FileName != null || _Original.SaveCallback != null)
					_Original.UpdateLastConnectionTime();
				else if (_Customization?.SaveNewConnections ?? true)
				{
					_Original.LastConnectionTime = DateTime.Now.ToFileTime();
					SshSettingsStore.Default.AddConnection(_Original);
				}
			}
			catch (Exception ex)
			{
				// A failed save is only logged; the session is still used.
				_GUIService?.LogLine("Cannot save the connection: " + ex.Message);
			}
			// Set before CloseRequested, so its handler can read the session.
			CreatedSession = session;
			CloseRequested?.Invoke(true);
		}

		public void Cancel()
		{
			CloseRequested?.Invoke(false);
		}
	}
}
