using System;
using System.IO;
using BSPEngine;

namespace VisualGDB.Backend.TeamSettings
{
	/// <summary>
	/// Keeps this computer in step with the settings that a team shares in a common folder. Where
	/// the folder is and when it was last read (TeamSettingsState) is kept in the program's data
	/// folder; Reload reads the shared file and applies it.
	/// </summary>
	public class TeamSettingsEngine : IDisposable
	{
		public enum EngineMode
		{
			/// <summary>
			/// Started by the program itself (at start-up, from the command line): messages go to
			/// the log only.
			/// </summary>
			Automatic,
			/// <summary>
			/// Started by the user from the team settings window.
			/// </summary>
			Interactive,
		}

		public const string SharedSettingsFileName = "TeamSettings.xml";

		readonly bool _SaveConfig;
		readonly ILineSink _Log;

		public TeamSettingsState GlobalSettings { get; set; }

		/// <summary>
		/// The shared settings as last read from the team folder; null before the first Reload or
		/// when the folder holds none.
		/// </summary>
		public VisualGDBTeamSettings TheSettingsObject { get; private set; }

		public static string StateFile => Path.Combine(AppHost.DataDirectory, "TeamSettingsState.xml");

		/// <summary>
		/// Whether sharing is on and the folder shared with the team, as a copy: assigning a
		/// changed copy stores it, writes the state and reads the (new) folder again.
		/// </summary>
		public struct SharingSettings
		{
			public bool Enabled;
			public string SharingRoot;
		}

		public SharingSettings SharingInfo
		{
			get => new SharingSettings { Enabled = GlobalSettings.Enabled, SharingRoot = GlobalSettings.Location };
			set
			{
				GlobalSettings.Enabled = value.Enabled;
				GlobalSettings.Location = value.SharingRoot;
				TheSettingsObject = null;
				Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
				XmlTools.SaveObject(GlobalSettings, StateFile);
				Reload(true, EngineMode.Interactive);
			}
		}

		public bool IsEnabled => GlobalSettings != null && GlobalSettings.Enabled && !string.IsNullOrEmpty(GlobalSettings.Location);

		/// <summary>
		/// With saveConfig set, the state (also one changed through GlobalSettings) is written back
		/// when the engine is disposed.
		/// </summary>
		public TeamSettingsEngine(bool saveConfig, ILineSink log)
		{
			_SaveConfig = saveConfig;
			_Log = log;
			try
			{
				if (File.Exists(StateFile))
					GlobalSettings = XmlTools.LoadObject<TeamSettingsState>(StateFile);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot read " + StateFile);
			}

			if (GlobalSettings == null)
				GlobalSettings = new TeamSettingsState();
		}

		/// <summary>
		/// Reads the shared file and applies it: shared SSH connections that this computer does not
		/// know yet are added to its hosts, and shared template folders replace the local ones. The
		/// file is read again only when it changed since the last time, unless force is set.
		/// </summary>
		public void Reload(bool force, EngineMode mode)
		{
			if (!IsEnabled)
				return;

			string file = Path.Combine(GlobalSettings.Location, SharedSettingsFileName);
			if (!File.Exists(file))
			{
				WriteLine("No shared settings found in " + GlobalSettings.Location);
				TheSettingsObject = null;
				return;
			}

			DateTime timestamp = File.GetLastWriteTimeUtc(file);
			if (!force && TheSettingsObject != null && timestamp == GlobalSettings.Timestamp)
				return;

			TheSettingsObject = XmlTools.LoadObject<VisualGDBTeamSettings>(file);
			GlobalSettings.Timestamp = timestamp;
			GlobalSettings.StateTimestamp = DateTime.Now;

			var store = SshSettingsStore.Default;
			foreach (var conn in TheSettingsObject.SharedConnections ?? new System.Collections.Generic.List<VisualGDBTeamSettings.SharedSSHConnectionSettings>())
			{
				if (conn?.Settings == null || store.FindSSHSettingsForHost(conn.Settings.HostName, conn.Settings.UserName) != null)
					continue;
				WriteLine("Adding shared SSH connection " + conn.Settings.UserName + "@" + conn.Settings.HostName);
				store.AddConnection(conn.Settings);
			}

			var shared = TheSettingsObject.SharedGlobalSettings;
			var settings = AppHost.ActionRunner?.Settings;
			if (shared != null && settings != null && (shared.ProjectTemplateDirectory != null || shared.CustomActionTemplateDirectory != null))
			{
				if (shared.ProjectTemplateDirectory != null)
					settings.Common.Directories.ProjectTemplateDirectory = shared.ProjectTemplateDirectory;
				if (shared.CustomActionTemplateDirectory != null)
					settings.Common.Directories.CustomActionTemplateDirectory = shared.CustomActionTemplateDirectory;
				settings.Save();
			}

			WriteLine("Team settings are up to date.");
		}

		/// <summary>
		/// Brings this computer in step with the team folder in the background, as the program does
		/// at start-up (the IDE host starts its engine once its add-in is up); a failure is logged.
		/// </summary>
		public void Start()
		{
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					Reload(false, EngineMode.Automatic);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "cannot synchronize the team settings");
				}
			});
		}

		/// <summary>
		/// An edit of the shared settings file: Settings holds its contents (empty settings when the
		/// folder has none yet), Save writes them back and applies them here. The file stays open
		/// for writing until the session is disposed, so two members cannot edit it at once.
		/// </summary>
		public class SettingsEditSession : IDisposable
		{
			readonly TeamSettingsEngine _Engine;
			readonly FileStream _File;

			public VisualGDBTeamSettings Settings { get; }

			/// <summary>
			/// This computer's state (such as the shared packages installed here), written with the
			/// shared file on Save.
			/// </summary>
			public TeamSettingsState GlobalSettings => _Engine.GlobalSettings;

			internal SettingsEditSession(TeamSettingsEngine engine)
			{
				_Engine = engine;
				if (!engine.IsEnabled)
					throw new Exception("Team settings sharing is not enabled or has no location.");
				Directory.CreateDirectory(engine.GlobalSettings.Location);
				_File = new FileStream(Path.Combine(engine.GlobalSettings.Location, SharedSettingsFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
				Settings = _File.Length > 0 ? XmlTools.LoadObjectFromStream<VisualGDBTeamSettings>(_File) : new VisualGDBTeamSettings();
			}

			public void Save()
			{
				_File.SetLength(0);
				XmlTools.SaveObjectToStream(Settings, _File);
				_File.Flush();
				_Engine.TheSettingsObject = Settings;
				Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
				XmlTools.SaveObject(GlobalSettings, StateFile);
			}

			public void Dispose() => _File.Dispose();
		}

		public SettingsEditSession BeginEditing() => new SettingsEditSession(this);

		/// <summary>
		/// The package of an installed toolchain: its ID and compiler version.
		/// </summary>
		public static SharedPackageID GetPackageIDFull(NewToolchainEngine.ManagedToolchain toolchain) => new SharedPackageID(toolchain.Key.ID, toolchain.Key.Version);

		/// <summary>
		/// The package of an installed BSP, with its version (BSPs are shared per version).
		/// </summary>
		internal static SharedPackageID GetPackageIDFull(ExtendedBSPSummary bsp) => new SharedPackageID(bsp.BSP?.PackageID ?? bsp.ID, bsp.BSP?.PackageVersion ?? bsp.Version);

		/// <summary>
		/// Debug packages, embedded frameworks and test frameworks are shared whatever their
		/// version, so their package is named by its ID alone.
		/// </summary>
		internal static SharedPackageID GetPackageIDFull(BspManager.DebugPackageEntry package) => new SharedPackageID(package.Package?.PackageID, null);

		public static SharedPackageID GetPackageIDFull(EmbeddedFramework framework) => new SharedPackageID(framework.RelatedEFP?.Package?.PackageID, null);

		public static SharedPackageID GetPackageIDFull(System.Collections.Generic.KeyValuePair<TestEngine.TestFrameworkDefinition, string> framework) => new SharedPackageID(framework.Key.ID, null);

		void WriteLine(string text)
		{
			if (_Log != null)
				_Log.WriteMessage(text);
			else
				Diagnostics2.Log.Info(text);
		}

		public void Dispose()
		{
			if (_SaveConfig)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
				XmlTools.SaveObject(GlobalSettings, StateFile);
			}
			_Log?.OnFinished();
		}
	}
}
