/*
 * Shows the Android debug settings of a project as a Windows Forms property page and copies them
 * between its controls and an AndroidDebugSubsystemSettings object. The nested factory builds the
 * page and calls TryUpdateProjectContext on it. That call fills the activity list from
 * AndroidManifest.xml and shows either the app group or the executable group. ImportSettings
 * writes every setting into a control, and ExportSettings reads them back, turning combo indexes
 * into enum values. Control events go through OnSettingsChange, which raises SettingsChanged, and
 * some handlers also enable or disable dependent controls or show prompts.
 */
using EventArgsHolder = System.EventArgs;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// Also acts as IComponentHost2, so the host reads its layout mode and settings through this class.
/// </summary>
internal class AndroidDebugPropertyPage : EditorControlBase, IComponentHost2
{
	/// <summary>
	/// CreatePropertyPage gives the new page its project context before returning it, so the
	/// manifest activities and the visible group are already set when the host shows the page.
	/// </summary>
	internal class PropertyPageFactory : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
	{
		public int SortOrder { get { return 3*1024*1024; } }
		public ProjectPropertyPageIcon Icon { get { return ProjectPropertyPageIcon.AndroidDebug; } }
		public string Title {  get { return "Debug settings"; } }
		public IComponentHost2 CreatePropertyPage(ProjectConfiguration context, RouteEntry globalSettings)
		{
			AndroidDebugPropertyPage ret = new AndroidDebugPropertyPage();
			ret.TryUpdateProjectContext(context, globalSettings);
			return ret;
		}
	}

	/// <summary>
	/// Set only by TryUpdateProjectContext, where it supplies the directory in which
	/// AndroidManifest.xml is looked up.
	/// </summary>
	protected ProjectConfiguration projectContext;
	/// <summary>
	/// True only while ImportSettings runs. It stops the run-as and debugger-type handlers from
	/// showing dialogs for values being loaded, but OnSettingsChange does not check it, so
	/// SettingsChanged is still raised during import.
	/// </summary>
	private bool dontNotifySettingsChanged;
	/// <summary>
	/// Holds EnableRunAsWorkaround as last imported, so ExportSettings can tell when the user
	/// switched it from off to on.
	/// </summary>
	private bool prevRunAsWorkaround;

	PropertyPageAutoSizeMode IComponentHost2.AutoSizeMode { get { return PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer; } }

	public AndroidDebugPropertyPage()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Everything runs inside try/finally, so the dialog-suppression flag is cleared even if a cast
	/// or a control assignment throws.
	/// </summary>
	public void ImportSettings(object projectSettings, object globalSettings)
	{
		try
		{
			dontNotifySettingsChanged = true;
			VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings settings = SettingsCaster.Cast<VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings>(projectSettings);

			// Index 0 is GDB and 1 is LLDB. Setting it fires OnDebuggerTypeChanged, which hides
			// the GDB-only panel for LLDB.
			cbDebuggerType.SelectedIndex = settings.UseLLDB ? 1 : 0;
			androidDeviceSelector1.PreferredDeviceName = settings.PreferredDevice;
			cbDefaultInstallDir.Checked = settings.UseDefaultInstallDir;
			// NumericUpDown throws if the stored value is outside its designer range: ports
			// 1..65535, timeout and delay 0..3600000.
			numRemotePort.Value = settings.RemotePort;
			numLocalPort.Value = settings.LocalPort;
			numTimeout.Value = settings.GDBServerStartupTimeout;
			numDelay.Value = settings.AdditionalGDBServerStartupDelay;
			cbDoubleSlashWorkaround.Checked = settings.DoubleSlashWorkaround;
			// The combo index is the enum's numeric value, so the designer's item order must match
			// the AlreadyRunningDecision values. Index 2 is the one that enables the service
			// controls.
			cbAlreadyRunningDecision.SelectedIndex = (int)settings.AlreadyRunningDecision;
			chbShowLogCat.Checked = settings.ShowLogCat;
			cbParseThreadNames.Checked = settings.EnableThreadNameWatcher;
			txtAMStartParameters.Text = settings.LaunchAMStartParameters;
			cbLaunchActivityName.Text = settings.StartupActivity;
			afsGDBServer.Text = settings.GDBServer;
			// Index 1 is the manual in-app launch. Recording the imported value next lets
			// ExportSettings detect a new switch to it.
			cbRunAs.SelectedIndex = settings.EnableRunAsWorkaround ? 1 : 0;
			prevRunAsWorkaround = settings.EnableRunAsWorkaround;
			// Starts at "(detect automatically)", so a page reused for another configuration does
			// not keep the previous toolchain selection.
			cbGDBToolchain.SelectedIndex = 0;
			cbLinkerWorkaroundMode.SelectedIndex = (int)settings.SharedLibraryBreakpointWorkaroundMode;
			lbeSearchPath.Text = settings.AdditionalSearchPath;
			cbAppProcess.SelectedIndex = (int)settings.AppProcess;
			// An empty name only unchecks the box; txtServiceName keeps whatever text it already
			// had.
			if (string.IsNullOrEmpty(settings.ServiceProcessToAttach))
				cbAttachToService.Checked = false;
			else
			{
				cbAttachToService.Checked = true;
				txtServiceName.Text = settings.ServiceProcessToAttach;
			}

			fsExeDeployDir.Text = settings.StandaloneExeSettings.DeploymentDirectory;
			txtExeArgs.Text = settings.StandaloneExeSettings.CommandLineArguments;
			fsExeWorkingDir.Text = settings.StandaloneExeSettings.WorkingDirectory;
			// A null environment shows as an empty editor. On export, the text is parsed again
			// with FromSingleString.
			eeExeEnvironment.Text = (settings.StandaloneExeSettings.Environment == null) ? "" : settings.StandaloneExeSettings.Environment.ToString();
			cbRunAsRoot.Checked = settings.StandaloneExeSettings.StartGDBServerAsRoot;
			cbStartMode.SelectedIndex = (int)settings.StandaloneExeSettings.LaunchMode;

			if (string.IsNullOrEmpty(settings.StandaloneExeSettings.RunAsPackage))
				cbLaunchAsPackage.Checked = false;
			else
			{
				cbLaunchAsPackage.Checked = true;
				txtExePackage.Text = settings.StandaloneExeSettings.RunAsPackage;
			}

			// A count of 1 means only the designer's auto-detect entry is present, so the NDK is
			// scanned only once per page instance; later imports reuse the filled list.
			if(cbGDBToolchain.Items.Count == 1)
			{
				try
				{
					bool found = false;
					// Any failure while reading the NDK is swallowed, which leaves only the
					// auto-detect entry in the list.
					ToolchainIndex ndk = new ToolchainIndex(AppHost.ActionRunner.Settings.Android.Tools.NDKPath);
					foreach(string s in ndk.Toolchains)
					{
						// Only the last path component is listed and compared, so a saved name
						// must equal that folder name exactly.
						string name = System.IO.Path.GetFileName(s);
						cbGDBToolchain.Items.Add(name);
						if(name == settings.ToolchainWithGDB)
						{
							cbGDBToolchain.SelectedIndex = cbGDBToolchain.Items.Count - 1;
							found = true;
						}
					}
					// A saved toolchain missing from the NDK is still appended and selected, so
					// exporting does not lose it.
					if(!string.IsNullOrEmpty(settings.ToolchainWithGDB) && !found)
					{
						cbGDBToolchain.Items.Add(settings.ToolchainWithGDB);
						cbGDBToolchain.SelectedIndex = cbGDBToolchain.Items.Count - 1;
					}
				}
				catch {}
			}

			// A saved toolchain is selected even when the list was filled earlier or the NDK
			// could not be read.
			if(!string.IsNullOrEmpty(settings.ToolchainWithGDB) && cbGDBToolchain.SelectedIndex < 1)
			{
				// A result below 1 means the name is absent (-1) or equals the auto-detect entry
				// at 0. Add returns the index of the new item.
				int idx = cbGDBToolchain.Items.IndexOf(settings.ToolchainWithGDB);
				if(idx < 1)
					idx = cbGDBToolchain.Items.Add(settings.ToolchainWithGDB);
				cbGDBToolchain.SelectedIndex = idx;
			}

			txtInstallArgs.Text = settings.ExtraInstallFlags;
		}
		finally
		{
			dontNotifySettingsChanged = false;
		}
	}

	/// <summary>
	/// The reverse of ImportSettings. It has no flag or try block, so a failing cast propagates to
	/// the caller.
	/// </summary>
	public void ExportSettings(object projectSettings, BuildEventArgs changes)
	{
		VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings settings = SettingsCaster.Cast<VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings>(projectSettings);

		settings.UseLLDB = cbDebuggerType.SelectedIndex == 1;
		settings.PreferredDevice = androidDeviceSelector1.PreferredDeviceName;
		settings.UseDefaultInstallDir = cbDefaultInstallDir.Checked;
		settings.RemotePort = (int)numRemotePort.Value;
		settings.LocalPort = (int)numLocalPort.Value;
		settings.GDBServerStartupTimeout = (int)numTimeout.Value;
		settings.AdditionalGDBServerStartupDelay = (int)numDelay.Value;
		settings.DoubleSlashWorkaround = cbDoubleSlashWorkaround.Checked;
		settings.AlreadyRunningDecision = (AlreadyRunningDecision)cbAlreadyRunningDecision.SelectedIndex;
		settings.ShowLogCat = chbShowLogCat.Checked;
		settings.EnableThreadNameWatcher = cbParseThreadNames.Checked;
		settings.LaunchAMStartParameters = txtAMStartParameters.Text;
		settings.StartupActivity = cbLaunchActivityName.Text;
		settings.GDBServer = afsGDBServer.Text;
		settings.AppProcess = (VisualGDB.Backend.Subsystems.Debugging.AppProcessExecutableType)cbAppProcess.SelectedIndex;
		settings.AdditionalSearchPath = lbeSearchPath.Text;
		settings.EnableRunAsWorkaround = cbRunAs.SelectedIndex == 1;
		settings.SharedLibraryBreakpointWorkaroundMode = (VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings.LinkerWorkaroundMode)cbLinkerWorkaroundMode.SelectedIndex;
		// Index 0 is "(detect automatically)" and is stored as null rather than as its display
		// text.
		if (cbGDBToolchain.SelectedIndex >= 1)
			settings.ToolchainWithGDB = cbGDBToolchain.Text;
		else
			settings.ToolchainWithGDB = null;

		// An unchecked box stores null whatever text the service box holds. RunAsPackage below
		// follows the same rule.
		settings.ServiceProcessToAttach = (cbAttachToService.Checked) ? txtServiceName.Text : null;

		settings.StandaloneExeSettings.DeploymentDirectory = fsExeDeployDir.Text;
		settings.StandaloneExeSettings.CommandLineArguments = txtExeArgs.Text;
		settings.StandaloneExeSettings.WorkingDirectory = fsExeWorkingDir.Text;
		settings.StandaloneExeSettings.Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(eeExeEnvironment.Text);
		settings.StandaloneExeSettings.RunAsPackage = cbLaunchAsPackage.Checked ? txtExePackage.Text : null;
		// With no selection (-1), the previously stored LaunchMode is left unchanged.
		if (cbStartMode.SelectedIndex != -1)
			settings.StandaloneExeSettings.LaunchMode = (VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode)cbStartMode.SelectedIndex;

		settings.StandaloneExeSettings.StartGDBServerAsRoot = cbRunAsRoot.Checked;

		// Only the change from the imported "run-as" mode to manual launch requests a pending gdb
		// launcher addition. Because prevRunAsWorkaround is not updated here, each later export
		// before the next import requests it again.
		if(cbRunAs.SelectedIndex == 1 && !prevRunAsWorkaround)
		{
			AndroidDebugSubsystemPendingChanges pending = changes.GetPendingChangesObject<AndroidDebugSubsystemPendingChanges>();
			if (pending != null)
				pending.GdbLauncherAddPending = true;
		}

		settings.ExtraInstallFlags = txtInstallArgs.Text;
	}


	public event SettingsChangedHandler SettingsChanged;
	/// <summary>
	/// Always returns true, because manifest and subsystem errors are swallowed. If no manifest
	/// exists, the activity list keeps its previous items.
	/// </summary>
	public bool TryUpdateProjectContext(ProjectConfiguration context, RouteEntry globalSettings)
	{
		projectContext = context;

		try
		{
			string manifestPath = Path.Combine(projectContext.ProjectDirectory, "AndroidManifest.xml");
			if (File.Exists(manifestPath))
			{
				ManifestActivityReader mf = new ManifestActivityReader(manifestPath, false);

				cbLaunchActivityName.Items.Clear();
				foreach (string s in mf.AllActivityClasses)
					cbLaunchActivityName.Items.Add(s);
			}

			var arm = context.GetSubsystem<AndroidBuildContext>(false);
			// The executable group is shown only when the project has an AndroidBuildContext
			// subsystem and that subsystem reports an associated project; otherwise the app group
			// is shown.
			bool isCMake = arm != null && arm.GetAssociatedProject(context) != null;

			gbsApp.Visible = !isCMake;
			gbsExe.Visible = isCMake;
		}
		catch { }
		return true;
	}

	/// <summary>
	/// Raises SettingsChanged with EventArgs.Empty through the alias, whatever args the control
	/// sent.
	/// </summary>
	void OnSettingsChange(object sender, EventArgs args)
	{
		if (SettingsChanged != null)
			SettingsChanged(this, EventArgsHolder.Empty);
	}

	void UpdateServiceControls()
	{
		// Service attaching is available only for "Attach to a running app or service" (index 2),
		// and the name box also needs the checkbox ticked.
		cbAttachToService.Enabled = (cbAlreadyRunningDecision.SelectedIndex == 2);
		txtServiceName.Enabled = cbAttachToService.Enabled && cbAttachToService.Checked;
	}

	void OnAttachToServiceChanged(object sender, EventArgs args)
	{
		OnSettingsChange(sender, args);
		UpdateServiceControls();
	}

	void OnAlreadyRunningDecisionChanged(object sender, EventArgs args)
	{
		UpdateServiceControls();
		OnSettingsChange(sender, args);
	}

	private void OnRunAsButtonChanged(object s, EventArgs a)
	{
		// Outside an import, choosing the manual launch asks the user and, on yes, opens a help
		// page with Process.Start before notifying.
		if (cbRunAs.SelectedIndex == 1 && !dontNotifySettingsChanged && Dialogs2.AskYesNo("Please ensure that the gdbserver_launcher.c is included in your main library and that LAUNCH_GDBSERVER_FROM_APP is defined. Display more information?"))
			Process.Start("http://docs.example/KB/runas");
		OnSettingsChange(s, a);
	}

	private void OnDebuggerTypeChanged(object s, EventArgs a)
	{
		pnlGDBSettings.Visible = (cbDebuggerType.SelectedIndex == 0);
		OnSettingsChange(s, a);
		// The rebuild reminder is shown on every user change of the debugger type, but not while
		// importing.
		if(!dontNotifySettingsChanged)
			Dialogs2.ShowMessage("Please rebuild your project after changing this setting in order to include gdbserver/lldb-server in the APK file.");
	}

	private void OnLaunchAsPackageCheckedChanged(object sender, EventArgs e)
	{
		txtExePackage.Enabled = cbLaunchAsPackage.Checked;
		OnSettingsChange(sender, e);
	}

	void OnUpdateExecutableDebugSettings(object sender, EventArgs args)
	{
		OnSettingsChange(sender, args);
		// Only "Launch new instance" (index 0) needs a deploy directory, arguments, working
		// directory and environment. Package and root options stay enabled in every mode.
		bool canRun = cbStartMode.SelectedIndex == 0;
		lblExeDeployDir.Enabled = fsExeDeployDir.Enabled = label6.Enabled = txtExeArgs.Enabled = label8.Enabled = fsExeWorkingDir.Enabled = label9.Enabled = eeExeEnvironment.Enabled = canRun;
	}

#region Form Designer Code
        /// <summary>
        /// Required designer variable.
        /// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// components owns the tooltip created in InitializeComponent, so it is disposed together
		// with the page.
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
	private void InitializeComponent()
	{
            this.components = new System.ComponentModel.Container();
            this.gbsLogCat = new CollapsibleGroupBox();
            this.chbShowLogCat = new System.Windows.Forms.CheckBox();
            this.gbsAndroidDevice = new CollapsibleGroupBox();
            this.androidDeviceSelector1 = new DeviceSelector();
            this.label2 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.numDelay = new System.Windows.Forms.NumericUpDown();
            this.numTimeout = new System.Windows.Forms.NumericUpDown();
            this.numLocalPort = new System.Windows.Forms.NumericUpDown();
            this.cbDefaultInstallDir = new System.Windows.Forms.CheckBox();
            this.cbAlreadyRunningDecision = new System.Windows.Forms.ComboBox();
            this.cbDoubleSlashWorkaround = new System.Windows.Forms.CheckBox();
            this.cbParseThreadNames = new System.Windows.Forms.CheckBox();
            this.numRemotePort = new System.Windows.Forms.NumericUpDown();
            this.gbsDebug = new CollapsibleGroupBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.txtInstallArgs = new System.Windows.Forms.TextBox();
            this.lbeSearchPath = new ListEditor();
            this.lblGDBServer = new System.Windows.Forms.Label();
            this.afsGDBServer = new FileSelector();
            this.cbAppProcess = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.pnlGDBSettings = new System.Windows.Forms.Panel();
            this.label16 = new System.Windows.Forms.Label();
            this.cbGDBToolchain = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.cbLinkerWorkaroundMode = new System.Windows.Forms.ComboBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.label17 = new System.Windows.Forms.Label();
            this.cbDebuggerType = new System.Windows.Forms.ComboBox();
            this.cbLaunchActivityName = new System.Windows.Forms.ComboBox();
            this.lblActivity = new System.Windows.Forms.Label();
            this.lblAMStartParameters = new System.Windows.Forms.Label();
            this.txtAMStartParameters = new System.Windows.Forms.TextBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.gbsApp = new CollapsibleGroupBox();
            this.txtServiceName = new System.Windows.Forms.TextBox();
            this.cbAttachToService = new System.Windows.Forms.CheckBox();
            this.cbRunAs = new System.Windows.Forms.ComboBox();
            this.label15 = new System.Windows.Forms.Label();
            this.gbsExe = new CollapsibleGroupBox();
            this.cbStartMode = new System.Windows.Forms.ComboBox();
            this.cbRunAsRoot = new System.Windows.Forms.CheckBox();
            this.cbLaunchAsPackage = new System.Windows.Forms.CheckBox();
            this.eeExeEnvironment = new ListEditor();
            this.label9 = new System.Windows.Forms.Label();
            this.txtExePackage = new System.Windows.Forms.TextBox();
            this.txtExeArgs = new System.Windows.Forms.TextBox();
            this.fsExeWorkingDir = new FileSelectorBox();
            this.fsExeDeployDir = new FileSelectorBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.lblExeDeployDir = new System.Windows.Forms.Label();
            this.gbsLogCat.SuspendLayout();
            this.gbsAndroidDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDelay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLocalPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRemotePort)).BeginInit();
            this.gbsDebug.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlGDBSettings.SuspendLayout();
            this.panel3.SuspendLayout();
            this.gbsApp.SuspendLayout();
            this.gbsExe.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbsLogCat
            // 
            this.gbsLogCat.Controls.Add(this.chbShowLogCat);
            this.gbsLogCat.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsLogCat.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsLogCat.FrameColor = System.Drawing.SystemColors.Control;
            this.gbsLogCat.Location = new System.Drawing.Point(0, 795);
            this.gbsLogCat.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsLogCat.MinimumSize = new System.Drawing.Size(0, 57);
            this.gbsLogCat.Name = "gbsLogCat";
            this.gbsLogCat.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsLogCat.Size = new System.Drawing.Size(455, 57);
            this.gbsLogCat.TabIndex = 3;
            this.gbsLogCat.TabStop = false;
            this.gbsLogCat.Text = "LogCat";
            // 
            // chbShowLogCat
            // 
            this.chbShowLogCat.AutoSize = true;
            this.chbShowLogCat.Location = new System.Drawing.Point(15, 28);
            this.chbShowLogCat.Name = "chbShowLogCat";
            this.chbShowLogCat.Size = new System.Drawing.Size(237, 17);
            this.chbShowLogCat.TabIndex = 100;
            this.chbShowLogCat.Text = "Show LogCat window during debug sessions";
            this.chbShowLogCat.UseVisualStyleBackColor = true;
            this.chbShowLogCat.CheckedChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // gbsAndroidDevice
            // 
            this.gbsAndroidDevice.Controls.Add(this.androidDeviceSelector1);
            this.gbsAndroidDevice.Controls.Add(this.label2);
            this.gbsAndroidDevice.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsAndroidDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsAndroidDevice.FrameColor = System.Drawing.SystemColors.Control;
            this.gbsAndroidDevice.Location = new System.Drawing.Point(0, 0);
            this.gbsAndroidDevice.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsAndroidDevice.MinimumSize = new System.Drawing.Size(0, 63);
            this.gbsAndroidDevice.Name = "gbsAndroidDevice";
            this.gbsAndroidDevice.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsAndroidDevice.Size = new System.Drawing.Size(455, 63);
            this.gbsAndroidDevice.TabIndex = 1;
            this.gbsAndroidDevice.TabStop = false;
            this.gbsAndroidDevice.Text = "Android device";
            // 
            // androidDeviceSelector1
            // 
            this.androidDeviceSelector1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.androidDeviceSelector1.Location = new System.Drawing.Point(177, 28);
            this.androidDeviceSelector1.MinimumSize = new System.Drawing.Size(150, 20);
            this.androidDeviceSelector1.Name = "androidDeviceSelector1";
            this.androidDeviceSelector1.Size = new System.Drawing.Size(272, 23);
            this.androidDeviceSelector1.TabIndex = 1;
            this.androidDeviceSelector1.SelectedDeviceChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(156, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Preferred Android device name:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(15, 31);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(122, 13);
            this.label7.TabIndex = 0;
            this.label7.Text = "If app is already running:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(244, 6);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(112, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "and on Windows side:";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(244, 32);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(117, 13);
            this.label11.TabIndex = 0;
            this.label11.Text = "msec + additional delay";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 32);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(152, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "GDBSERVER startup time-out:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 6);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(154, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "GDB port on Device/Simulator:";
            // 
            // numDelay
            // 
            this.numDelay.Location = new System.Drawing.Point(364, 30);
            this.numDelay.Maximum = new decimal(new int[] {
            3600000,
            0,
            0,
            0});
            this.numDelay.Name = "numDelay";
            this.numDelay.Size = new System.Drawing.Size(73, 20);
            this.numDelay.TabIndex = 15;
            this.numDelay.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // numTimeout
            // 
            this.numTimeout.Location = new System.Drawing.Point(165, 30);
            this.numTimeout.Maximum = new decimal(new int[] {
            3600000,
            0,
            0,
            0});
            this.numTimeout.Name = "numTimeout";
            this.numTimeout.Size = new System.Drawing.Size(73, 20);
            this.numTimeout.TabIndex = 14;
            this.numTimeout.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numTimeout.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // numLocalPort
            // 
            this.numLocalPort.Location = new System.Drawing.Point(364, 4);
            this.numLocalPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numLocalPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numLocalPort.Name = "numLocalPort";
            this.numLocalPort.Size = new System.Drawing.Size(73, 20);
            this.numLocalPort.TabIndex = 13;
            this.numLocalPort.Value = new decimal(new int[] {
            5039,
            0,
            0,
            0});
            this.numLocalPort.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbDefaultInstallDir
            // 
            this.cbDefaultInstallDir.AutoSize = true;
            this.cbDefaultInstallDir.Location = new System.Drawing.Point(15, 108);
            this.cbDefaultInstallDir.Name = "cbDefaultInstallDir";
            this.cbDefaultInstallDir.Size = new System.Drawing.Size(210, 17);
            this.cbDefaultInstallDir.TabIndex = 34;
            this.cbDefaultInstallDir.Text = "Do not auto-detect installation directory";
            this.cbDefaultInstallDir.UseVisualStyleBackColor = true;
            this.cbDefaultInstallDir.CheckedChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbAlreadyRunningDecision
            // 
            this.cbAlreadyRunningDecision.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbAlreadyRunningDecision.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAlreadyRunningDecision.FormattingEnabled = true;
            this.cbAlreadyRunningDecision.Items.AddRange(new object[] {
            "Ask for action",
            "Relaunch app",
            "Attach to a running app or service"});
            this.cbAlreadyRunningDecision.Location = new System.Drawing.Point(177, 28);
            this.cbAlreadyRunningDecision.Name = "cbAlreadyRunningDecision";
            this.cbAlreadyRunningDecision.Size = new System.Drawing.Size(272, 21);
            this.cbAlreadyRunningDecision.TabIndex = 30;
            this.cbAlreadyRunningDecision.SelectedIndexChanged += new System.EventHandler(this.OnAlreadyRunningDecisionChanged);
            // 
            // cbDoubleSlashWorkaround
            // 
            this.cbDoubleSlashWorkaround.AutoSize = true;
            this.cbDoubleSlashWorkaround.Location = new System.Drawing.Point(6, 56);
            this.cbDoubleSlashWorkaround.Name = "cbDoubleSlashWorkaround";
            this.cbDoubleSlashWorkaround.Size = new System.Drawing.Size(334, 17);
            this.cbDoubleSlashWorkaround.TabIndex = 16;
            this.cbDoubleSlashWorkaround.Text = "Enable workaround for double slashes in jni paths (project//jni/...)";
            this.cbDoubleSlashWorkaround.UseVisualStyleBackColor = true;
            this.cbDoubleSlashWorkaround.CheckedChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbParseThreadNames
            // 
            this.cbParseThreadNames.AutoSize = true;
            this.cbParseThreadNames.Location = new System.Drawing.Point(15, 131);
            this.cbParseThreadNames.Name = "cbParseThreadNames";
            this.cbParseThreadNames.Size = new System.Drawing.Size(329, 17);
            this.cbParseThreadNames.TabIndex = 35;
            this.cbParseThreadNames.Text = "Display meaningful thread names set with pthread_setname_np()";
            this.cbParseThreadNames.UseVisualStyleBackColor = true;
            this.cbParseThreadNames.CheckedChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // numRemotePort
            // 
            this.numRemotePort.Location = new System.Drawing.Point(165, 4);
            this.numRemotePort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numRemotePort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numRemotePort.Name = "numRemotePort";
            this.numRemotePort.Size = new System.Drawing.Size(73, 20);
            this.numRemotePort.TabIndex = 12;
            this.numRemotePort.Value = new decimal(new int[] {
            5039,
            0,
            0,
            0});
            this.numRemotePort.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // gbsDebug
            // 
            this.gbsDebug.AutoSize = true;
            this.gbsDebug.Controls.Add(this.panel2);
            this.gbsDebug.Controls.Add(this.pnlGDBSettings);
            this.gbsDebug.Controls.Add(this.panel3);
            this.gbsDebug.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsDebug.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsDebug.FrameColor = System.Drawing.SystemColors.Control;
            this.gbsDebug.Location = new System.Drawing.Point(0, 63);
            this.gbsDebug.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsDebug.Name = "gbsDebug";
            this.gbsDebug.Padding = new System.Windows.Forms.Padding(12, 12, 3, 12);
            this.gbsDebug.Size = new System.Drawing.Size(455, 278);
            this.gbsDebug.TabIndex = 2;
            this.gbsDebug.TabStop = false;
            this.gbsDebug.Text = "Common debugging settings";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.lbeSearchPath);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.lblGDBServer);
            this.panel2.Controls.Add(this.label11);
            this.panel2.Controls.Add(this.afsGDBServer);
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.cbAppProcess);
            this.panel2.Controls.Add(this.numDelay);
            this.panel2.Controls.Add(this.label14);
            this.panel2.Controls.Add(this.numTimeout);
            this.panel2.Controls.Add(this.label13);
            this.panel2.Controls.Add(this.numLocalPort);
            this.panel2.Controls.Add(this.numRemotePort);
            this.panel2.Controls.Add(this.cbDoubleSlashWorkaround);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(12, 108);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(440, 158);
            this.panel2.TabIndex = 38;
            // 
            // txtInstallArgs
            // 
            this.txtInstallArgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtInstallArgs.Location = new System.Drawing.Point(214, 206);
            this.txtInstallArgs.Name = "txtInstallArgs";
            this.txtInstallArgs.Size = new System.Drawing.Size(235, 20);
            this.txtInstallArgs.TabIndex = 18;
            this.txtInstallArgs.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // lbeSearchPath
            // 
            this.lbeSearchPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.lbeSearchPath.Mode = ListEditor.ListMode.Directories;
            this.lbeSearchPath.Location = new System.Drawing.Point(165, 128);
            this.lbeSearchPath.MinimumSize = new System.Drawing.Size(150, 20);
            this.lbeSearchPath.EditorName = "leSearchPath";
            this.lbeSearchPath.Separator = ";";
            this.lbeSearchPath.Size = new System.Drawing.Size(272, 23);
            this.lbeSearchPath.TabIndex = 12;
            this.lbeSearchPath.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // lblGDBServer
            // 
            this.lblGDBServer.AutoSize = true;
            this.lblGDBServer.Location = new System.Drawing.Point(3, 83);
            this.lblGDBServer.Name = "lblGDBServer";
            this.lblGDBServer.Size = new System.Drawing.Size(186, 13);
            this.lblGDBServer.TabIndex = 0;
            this.lblGDBServer.Text = "Alternative GDBServer to use instead:";
            this.toolTip.SetToolTip(this.lblGDBServer, "Specify an alternative GDBServer to use on the Android device here.\r\nUnless speci" +
                    "fied the GDBServer from the APK file is used.\r\n");
            // 
            // afsGDBServer
            // 
            this.afsGDBServer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.afsGDBServer.IsRemote = true;
            ((ControlBase2)this.afsGDBServer).CheckFileExistence = false;
            this.afsGDBServer.Location = new System.Drawing.Point(205, 79);
            this.afsGDBServer.MinimumSize = new System.Drawing.Size(100, 20);
            this.afsGDBServer.SelectorName = "afsGDBServer";
            ((ControlBase2)this.afsGDBServer).RootFolder = null;
            this.afsGDBServer.Size = new System.Drawing.Size(232, 23);
            this.afsGDBServer.TabIndex = 17;
            this.afsGDBServer.FileNameChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbAppProcess
            // 
            this.cbAppProcess.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbAppProcess.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAppProcess.FormattingEnabled = true;
            this.cbAppProcess.Items.AddRange(new object[] {
            "Detect from device EABI",
            "app_process",
            "app_process32",
            "app_process64"});
            this.cbAppProcess.Location = new System.Drawing.Point(165, 104);
            this.cbAppProcess.Name = "cbAppProcess";
            this.cbAppProcess.Size = new System.Drawing.Size(272, 21);
            this.cbAppProcess.TabIndex = 11;
            this.cbAppProcess.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(12, 209);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(147, 13);
            this.label18.TabIndex = 0;
            this.label18.Text = "Additional \"install\" arguments:";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(3, 132);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(150, 13);
            this.label14.TabIndex = 0;
            this.label14.Text = "Additional symbol search path:";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(3, 107);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(126, 13);
            this.label13.TabIndex = 0;
            this.label13.Text = "app_process executable:";
            // 
            // pnlGDBSettings
            // 
            this.pnlGDBSettings.Controls.Add(this.label16);
            this.pnlGDBSettings.Controls.Add(this.cbGDBToolchain);
            this.pnlGDBSettings.Controls.Add(this.label12);
            this.pnlGDBSettings.Controls.Add(this.cbLinkerWorkaroundMode);
            this.pnlGDBSettings.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlGDBSettings.Location = new System.Drawing.Point(12, 55);
            this.pnlGDBSettings.Name = "pnlGDBSettings";
            this.pnlGDBSettings.Size = new System.Drawing.Size(440, 53);
            this.pnlGDBSettings.TabIndex = 38;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(2, 5);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(135, 13);
            this.label16.TabIndex = 0;
            this.label16.Text = "Toolchain containing GDB:";
            // 
            // cbGDBToolchain
            // 
            this.cbGDBToolchain.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbGDBToolchain.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbGDBToolchain.FormattingEnabled = true;
            this.cbGDBToolchain.Items.AddRange(new object[] {
            "(detect automatically)"});
            this.cbGDBToolchain.Location = new System.Drawing.Point(165, 2);
            this.cbGDBToolchain.Name = "cbGDBToolchain";
            this.cbGDBToolchain.Size = new System.Drawing.Size(275, 21);
            this.cbGDBToolchain.TabIndex = 10;
            this.cbGDBToolchain.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(2, 32);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(144, 13);
            this.label12.TabIndex = 0;
            this.label12.Text = "Library load bug workaround:";
            // 
            // cbLinkerWorkaroundMode
            // 
            this.cbLinkerWorkaroundMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbLinkerWorkaroundMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLinkerWorkaroundMode.FormattingEnabled = true;
            this.cbLinkerWorkaroundMode.Items.AddRange(new object[] {
            "(detect automatically)",
            "Disabled",
            "Enabled (method 1)",
            "Enabled (method 2)"});
            this.cbLinkerWorkaroundMode.Location = new System.Drawing.Point(165, 29);
            this.cbLinkerWorkaroundMode.Name = "cbLinkerWorkaroundMode";
            this.cbLinkerWorkaroundMode.Size = new System.Drawing.Size(275, 21);
            this.cbLinkerWorkaroundMode.TabIndex = 11;
            this.cbLinkerWorkaroundMode.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.label17);
            this.panel3.Controls.Add(this.cbDebuggerType);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(12, 25);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(440, 30);
            this.panel3.TabIndex = 39;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(2, 6);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(103, 13);
            this.label17.TabIndex = 0;
            this.label17.Text = "Low-level debugger:";
            // 
            // cbDebuggerType
            // 
            this.cbDebuggerType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbDebuggerType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDebuggerType.FormattingEnabled = true;
            this.cbDebuggerType.Items.AddRange(new object[] {
            "GDB (legacy)",
            "LLDB (experimental)"});
            this.cbDebuggerType.Location = new System.Drawing.Point(165, 3);
            this.cbDebuggerType.Name = "cbDebuggerType";
            this.cbDebuggerType.Size = new System.Drawing.Size(275, 21);
            this.cbDebuggerType.TabIndex = 10;
            this.cbDebuggerType.SelectedIndexChanged += new System.EventHandler(this.OnDebuggerTypeChanged);
            // 
            // cbLaunchActivityName
            // 
            this.cbLaunchActivityName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbLaunchActivityName.FormattingEnabled = true;
            this.cbLaunchActivityName.Location = new System.Drawing.Point(214, 154);
            this.cbLaunchActivityName.Name = "cbLaunchActivityName";
            this.cbLaunchActivityName.Size = new System.Drawing.Size(235, 21);
            this.cbLaunchActivityName.TabIndex = 36;
            this.cbLaunchActivityName.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChange);
            this.cbLaunchActivityName.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // lblActivity
            // 
            this.lblActivity.AutoSize = true;
            this.lblActivity.Location = new System.Drawing.Point(12, 157);
            this.lblActivity.Name = "lblActivity";
            this.lblActivity.Size = new System.Drawing.Size(196, 13);
            this.lblActivity.TabIndex = 0;
            this.lblActivity.Text = "Activity to launch when starting the app:";
            this.toolTip.SetToolTip(this.lblActivity, "Unless otherwise specified\r\nthe first main launch activity name is used.");
            // 
            // lblAMStartParameters
            // 
            this.lblAMStartParameters.AutoSize = true;
            this.lblAMStartParameters.Location = new System.Drawing.Point(12, 183);
            this.lblAMStartParameters.Name = "lblAMStartParameters";
            this.lblAMStartParameters.Size = new System.Drawing.Size(173, 13);
            this.lblAMStartParameters.TabIndex = 0;
            this.lblAMStartParameters.Text = "Additional parameters to \"am start\":";
            this.toolTip.SetToolTip(this.lblAMStartParameters, "Specify additional flags here.\r\nThe basic flags to start the app and activity\r\no" +
                    "n the device are used automatically.");
            // 
            // txtAMStartParameters
            // 
            this.txtAMStartParameters.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtAMStartParameters.Location = new System.Drawing.Point(214, 180);
            this.txtAMStartParameters.Name = "txtAMStartParameters";
            this.txtAMStartParameters.Size = new System.Drawing.Size(235, 20);
            this.txtAMStartParameters.TabIndex = 37;
            this.txtAMStartParameters.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // gbsApp
            // 
            this.gbsApp.Controls.Add(this.txtInstallArgs);
            this.gbsApp.Controls.Add(this.txtServiceName);
            this.gbsApp.Controls.Add(this.cbAttachToService);
            this.gbsApp.Controls.Add(this.cbRunAs);
            this.gbsApp.Controls.Add(this.label15);
            this.gbsApp.Controls.Add(this.cbAlreadyRunningDecision);
            this.gbsApp.Controls.Add(this.label7);
            this.gbsApp.Controls.Add(this.cbLaunchActivityName);
            this.gbsApp.Controls.Add(this.cbParseThreadNames);
            this.gbsApp.Controls.Add(this.label18);
            this.gbsApp.Controls.Add(this.lblActivity);
            this.gbsApp.Controls.Add(this.cbDefaultInstallDir);
            this.gbsApp.Controls.Add(this.lblAMStartParameters);
            this.gbsApp.Controls.Add(this.txtAMStartParameters);
            this.gbsApp.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsApp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsApp.FrameColor = System.Drawing.SystemColors.Control;
            this.gbsApp.Location = new System.Drawing.Point(0, 341);
            this.gbsApp.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsApp.Name = "gbsApp";
            this.gbsApp.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsApp.Size = new System.Drawing.Size(455, 229);
            this.gbsApp.TabIndex = 4;
            this.gbsApp.TabStop = false;
            this.gbsApp.Text = "App debugging settings";
            // 
            // txtServiceName
            // 
            this.txtServiceName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtServiceName.Location = new System.Drawing.Point(177, 81);
            this.txtServiceName.Name = "txtServiceName";
            this.txtServiceName.Size = new System.Drawing.Size(272, 20);
            this.txtServiceName.TabIndex = 33;
            this.txtServiceName.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbAttachToService
            // 
            this.cbAttachToService.AutoSize = true;
            this.cbAttachToService.Location = new System.Drawing.Point(15, 83);
            this.cbAttachToService.Name = "cbAttachToService";
            this.cbAttachToService.Size = new System.Drawing.Size(158, 17);
            this.cbAttachToService.TabIndex = 32;
            this.cbAttachToService.Text = "Attach to a service process:";
            this.cbAttachToService.UseVisualStyleBackColor = true;
            this.cbAttachToService.CheckedChanged += new System.EventHandler(this.OnAttachToServiceChanged);
            // 
            // cbRunAs
            // 
            this.cbRunAs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbRunAs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRunAs.FormattingEnabled = true;
            this.cbRunAs.Items.AddRange(new object[] {
            "Automatically using \'run-as\' command (recommended)",
            "Manually from the app (workaround for \'run-as\' problems)"});
            this.cbRunAs.Location = new System.Drawing.Point(177, 55);
            this.cbRunAs.Name = "cbRunAs";
            this.cbRunAs.Size = new System.Drawing.Size(272, 21);
            this.cbRunAs.TabIndex = 31;
            this.cbRunAs.SelectedIndexChanged += new System.EventHandler(this.OnRunAsButtonChanged);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(15, 58);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(82, 13);
            this.label15.TabIndex = 0;
            this.label15.Text = "Start gdbserver:";
            // 
            // gbsExe
            // 
            this.gbsExe.Controls.Add(this.cbStartMode);
            this.gbsExe.Controls.Add(this.cbRunAsRoot);
            this.gbsExe.Controls.Add(this.cbLaunchAsPackage);
            this.gbsExe.Controls.Add(this.eeExeEnvironment);
            this.gbsExe.Controls.Add(this.label9);
            this.gbsExe.Controls.Add(this.txtExePackage);
            this.gbsExe.Controls.Add(this.txtExeArgs);
            this.gbsExe.Controls.Add(this.fsExeWorkingDir);
            this.gbsExe.Controls.Add(this.fsExeDeployDir);
            this.gbsExe.Controls.Add(this.label8);
            this.gbsExe.Controls.Add(this.label6);
            this.gbsExe.Controls.Add(this.label10);
            this.gbsExe.Controls.Add(this.lblExeDeployDir);
            this.gbsExe.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsExe.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsExe.FrameColor = System.Drawing.SystemColors.Control;
            this.gbsExe.Location = new System.Drawing.Point(0, 570);
            this.gbsExe.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsExe.Name = "gbsExe";
            this.gbsExe.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsExe.Size = new System.Drawing.Size(455, 225);
            this.gbsExe.TabIndex = 5;
            this.gbsExe.TabStop = false;
            this.gbsExe.Text = "Executable debugging settings";
            // 
            // cbStartMode
            // 
            this.cbStartMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbStartMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbStartMode.FormattingEnabled = true;
            this.cbStartMode.Items.AddRange(new object[] {
            "Launch new instance",
            "Automatically attach to existing instance",
            "Attach to process manually"});
            this.cbStartMode.Location = new System.Drawing.Point(180, 26);
            this.cbStartMode.Name = "cbStartMode";
            this.cbStartMode.Size = new System.Drawing.Size(269, 21);
            this.cbStartMode.TabIndex = 60;
            this.cbStartMode.SelectedIndexChanged += new System.EventHandler(this.OnUpdateExecutableDebugSettings);
            // 
            // cbRunAsRoot
            // 
            this.cbRunAsRoot.AutoSize = true;
            this.cbRunAsRoot.Location = new System.Drawing.Point(12, 199);
            this.cbRunAsRoot.Name = "cbRunAsRoot";
            this.cbRunAsRoot.Size = new System.Drawing.Size(131, 17);
            this.cbRunAsRoot.TabIndex = 67;
            this.cbRunAsRoot.Text = "Run gdbserver as root";
            this.cbRunAsRoot.UseVisualStyleBackColor = true;
            this.cbRunAsRoot.CheckedChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // cbLaunchAsPackage
            // 
            this.cbLaunchAsPackage.AutoSize = true;
            this.cbLaunchAsPackage.Location = new System.Drawing.Point(12, 171);
            this.cbLaunchAsPackage.Name = "cbLaunchAsPackage";
            this.cbLaunchAsPackage.Size = new System.Drawing.Size(124, 17);
            this.cbLaunchAsPackage.TabIndex = 65;
            this.cbLaunchAsPackage.Text = "Launch as package:";
            this.cbLaunchAsPackage.UseVisualStyleBackColor = true;
            this.cbLaunchAsPackage.CheckedChanged += new System.EventHandler(this.OnLaunchAsPackageCheckedChanged);
            // 
            // eeExeEnvironment
            // 
            this.eeExeEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.eeExeEnvironment.Mode = ListEditor.ListMode.Variables;
            this.eeExeEnvironment.Location = new System.Drawing.Point(180, 137);
            this.eeExeEnvironment.MinimumSize = new System.Drawing.Size(150, 20);
            this.eeExeEnvironment.EditorName = "eeExeEnvironment";
            this.eeExeEnvironment.Separator = "|";
            this.eeExeEnvironment.Size = new System.Drawing.Size(269, 24);
            this.eeExeEnvironment.TabIndex = 64;
            this.eeExeEnvironment.ValueChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 142);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(162, 13);
            this.label9.TabIndex = 10;
            this.label9.Text = "Additional environment variables:";
            // 
            // txtExePackage
            // 
            this.txtExePackage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtExePackage.Enabled = false;
            this.txtExePackage.Location = new System.Drawing.Point(180, 169);
            this.txtExePackage.Name = "txtExePackage";
            this.txtExePackage.Size = new System.Drawing.Size(269, 20);
            this.txtExePackage.TabIndex = 66;
            this.txtExePackage.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // txtExeArgs
            // 
            this.txtExeArgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtExeArgs.Location = new System.Drawing.Point(180, 82);
            this.txtExeArgs.Name = "txtExeArgs";
            this.txtExeArgs.Size = new System.Drawing.Size(269, 20);
            this.txtExeArgs.TabIndex = 62;
            this.txtExeArgs.TextChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // fsExeWorkingDir
            // 
            this.fsExeWorkingDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            ((ControlBase2)this.fsExeWorkingDir).CheckFileExistence = false;
            this.fsExeWorkingDir.Location = new System.Drawing.Point(180, 108);
            this.fsExeWorkingDir.MinimumSize = new System.Drawing.Size(100, 20);
            this.fsExeWorkingDir.SelectorName = "fsExeWorkingDir";
            this.fsExeWorkingDir.RootFolder = null;
            this.fsExeWorkingDir.Size = new System.Drawing.Size(269, 23);
            this.fsExeWorkingDir.TabIndex = 63;
            this.fsExeWorkingDir.PathChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // fsExeDeployDir
            // 
            this.fsExeDeployDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            ((ControlBase2)this.fsExeDeployDir).CheckFileExistence = false;
            this.fsExeDeployDir.Location = new System.Drawing.Point(180, 53);
            this.fsExeDeployDir.MinimumSize = new System.Drawing.Size(100, 20);
            this.fsExeDeployDir.SelectorName = "fsExeDeployDir";
            this.fsExeDeployDir.RootFolder = null;
            this.fsExeDeployDir.Size = new System.Drawing.Size(269, 23);
            this.fsExeDeployDir.TabIndex = 61;
            this.fsExeDeployDir.PathChanged += new System.EventHandler(this.OnSettingsChange);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 114);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(93, 13);
            this.label8.TabIndex = 0;
            this.label8.Text = "Working directory:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 85);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(128, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Command-line arguments:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(12, 34);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(114, 13);
            this.label10.TabIndex = 0;
            this.label10.Text = "Debugging start mode:";
            // 
            // lblExeDeployDir
            // 
            this.lblExeDeployDir.AutoSize = true;
            this.lblExeDeployDir.Location = new System.Drawing.Point(12, 59);
            this.lblExeDeployDir.Name = "label1";
            this.lblExeDeployDir.Size = new System.Drawing.Size(110, 13);
            this.lblExeDeployDir.TabIndex = 0;
            this.lblExeDeployDir.Text = "Deploy executable to:";
            // 
            // AndroidDebugPropertyPage
            // 
            this.Controls.Add(this.gbsLogCat);
            this.Controls.Add(this.gbsExe);
            this.Controls.Add(this.gbsApp);
            this.Controls.Add(this.gbsDebug);
            this.Controls.Add(this.gbsAndroidDevice);
            this.MinimumSize = new System.Drawing.Size(455, 745);
            this.Name = "AndroidDebugPropertyPage";
            this.Size = new System.Drawing.Size(455, 745);
            this.gbsLogCat.ResumeLayout(false);
            this.gbsLogCat.PerformLayout();
            this.gbsAndroidDevice.ResumeLayout(false);
            this.gbsAndroidDevice.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDelay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLocalPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRemotePort)).EndInit();
            this.gbsDebug.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.pnlGDBSettings.ResumeLayout(false);
            this.pnlGDBSettings.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.gbsApp.ResumeLayout(false);
            this.gbsApp.PerformLayout();
            this.gbsExe.ResumeLayout(false);
            this.gbsExe.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

	private CollapsibleGroupBox gbsLogCat;
	private System.Windows.Forms.CheckBox chbShowLogCat;
	private CollapsibleGroupBox gbsAndroidDevice;
	private DeviceSelector androidDeviceSelector1;
	private System.Windows.Forms.Label label2;
	private CollapsibleGroupBox gbsDebug;
	private System.Windows.Forms.Label label7;
	private System.Windows.Forms.Label label4;
	private System.Windows.Forms.Label label11;
	private System.Windows.Forms.Label label5;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.NumericUpDown numDelay;
	private System.Windows.Forms.NumericUpDown numTimeout;
	private System.Windows.Forms.NumericUpDown numLocalPort;
	private System.Windows.Forms.CheckBox cbDefaultInstallDir;
	/// <summary>
	/// The items are "Ask for action", "Relaunch app" and "Attach to a running app or service", in
	/// the order the enum cast relies on.
	/// </summary>
	private System.Windows.Forms.ComboBox cbAlreadyRunningDecision;
	private System.Windows.Forms.CheckBox cbDoubleSlashWorkaround;
	private System.Windows.Forms.CheckBox cbParseThreadNames;
	private System.Windows.Forms.NumericUpDown numRemotePort;
	private CollapsibleGroupBox gbsApp;
	private System.Windows.Forms.Label label6;
	private System.Windows.Forms.Label lblExeDeployDir;
	private System.Windows.Forms.Label label8;
	private CollapsibleGroupBox gbsExe;
	private System.Windows.Forms.Label lblGDBServer;
	/// <summary>
	/// Directory list joined with ";" into the single AdditionalSearchPath string.
	/// </summary>
	private ListEditor lbeSearchPath;
	private System.Windows.Forms.Label label14;
	private System.Windows.Forms.Label label13;
	private System.Windows.Forms.ComboBox cbAppProcess;
	private System.Windows.Forms.Label label18;
	private System.Windows.Forms.Panel panel2;
	private FileSelectorBox fsExeDeployDir;
	/// <summary>
	/// The three items map by index to DebugStartMode in ExportSettings.
	/// </summary>
	private System.Windows.Forms.ComboBox cbStartMode;
	private System.Windows.Forms.Label label10;
	private System.Windows.Forms.CheckBox cbRunAsRoot;
	private System.Windows.Forms.CheckBox cbLaunchAsPackage;
	/// <summary>
	/// Variable list joined with "|", the form FromSingleString parses on export.
	/// </summary>
	private ListEditor eeExeEnvironment;
	private System.Windows.Forms.Label label9;
	private System.Windows.Forms.TextBox txtExePackage;
	private FileSelectorBox fsExeWorkingDir;
	private System.Windows.Forms.TextBox txtExeArgs;
	private System.Windows.Forms.ComboBox cbLaunchActivityName;
	private System.Windows.Forms.Label lblActivity;
	private System.Windows.Forms.Label lblAMStartParameters;
	private System.Windows.Forms.TextBox txtAMStartParameters;
	private System.Windows.Forms.Panel panel3;
	private System.Windows.Forms.ComboBox cbRunAs;
	private System.Windows.Forms.Label label15;
	private System.Windows.Forms.Label label12;
	private System.Windows.Forms.ComboBox cbLinkerWorkaroundMode;
	private System.Windows.Forms.ToolTip toolTip;
	/// <summary>
	/// Its one designer item, "(detect automatically)", must stay at index 0 for the Count == 1 and
	/// &lt; 1 checks.
	/// </summary>
	private System.Windows.Forms.ComboBox cbGDBToolchain;
	private System.Windows.Forms.Label label16;
	private System.Windows.Forms.Label label17;
	private System.Windows.Forms.ComboBox cbDebuggerType;
	private System.Windows.Forms.Panel pnlGDBSettings;
	/// <summary>
	/// Remote path without an existence check; it names a gdbserver on the device to use instead of
	/// the one in the APK.
	/// </summary>
	private FileSelector afsGDBServer;
	private System.Windows.Forms.TextBox txtServiceName;
	private System.Windows.Forms.CheckBox cbAttachToService;
	private System.Windows.Forms.TextBox txtInstallArgs;
        #endregion
}
