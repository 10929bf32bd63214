/*
 * Builds a Qt4 cross-compilation setup from a Windows qmake.exe, a cross gcc and a Linux machine
 * reached over SSH. MakeClick checks the inputs. StartPreparation then starts RunSync on a worker
 * thread, and RunSync calls Synchronize. Synchronize patches a copy of qmake.exe in place,
 * downloads fixed Linux directories into the sysroot, writes an mkspec and creates a qmake.bat
 * launcher. The worker publishes progress through fields and the locked m_Output buffer. A UI
 * timer reads them, and the cancel button only sets a flag that the progress callback checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using VisualTTY;

using Dravidor.GUI.Portable.Services;

public class CrossToolchainForm : DpiAwareForm
{
	/// <summary>
	/// SSH connection chosen in SelectHostClick; owned by the form and disposed when it is replaced
	/// or when the form is disposed.
	/// </summary>
	private SshConnectionInfo m_Connection;
	/// <summary>
	/// Status text written by the worker's progress callback and read by UpdateStatusTick on the UI
	/// thread.
	/// </summary>
	private string m_StageText;
	/// <summary>
	/// Local sysroot root, set by RunSync; OnSyncProgress strips it from reported paths.
	/// </summary>
	private string m_SysrootDir;
	/// <summary>
	/// Byte counters from the last progress report; UpdateStatusTick uses them to compute the bar
	/// position.
	/// </summary>
	private long m_CompletedBytesLastSeen;
	private long m_TotalBytesLastSeen;
	/// <summary>
	/// Set by CloseFormClick while a run is active; OnSyncProgress turns it into an
	/// OperationCanceledException.
	/// </summary>
	private bool m_Cancelled;
	private readonly PortableGUIService m_GUI;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Button btnLocalFile;
	private System.Windows.Forms.TextBox txtLocalFile;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.TextBox txtGcc;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.TextBox txtLinuxMachine;
	private System.Windows.Forms.Button btnSelectHost;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.Button btnMake;
	private System.Windows.Forms.Button btnCancel;
	private System.Windows.Forms.Panel pnlProgress;
	private System.Windows.Forms.ProgressBar progressBar1;
	private System.Windows.Forms.TextBox txtProgress;
	private System.Windows.Forms.Label lblCurrentStage;
	private System.Windows.Forms.Timer updateStatusTracker;
	private System.Windows.Forms.Label label4;
	private System.Windows.Forms.Button btnGcc;
	private System.Windows.Forms.TextBox txtTarget;
	private System.Windows.Forms.Label label5;
	/// <summary>
	/// Label used in stage texts; Synchronize replaces it with the current path and counter through
	/// the stage callback.
	/// </summary>
	private string m_SyncSubject = "sysroot";
	/// <summary>
	/// Log text shared between the worker and UI threads; every access takes a lock on it.
	/// </summary>
	private StringBuilder m_Output = new StringBuilder();

	public CrossToolchainForm(PortableGUIService guiService)
	{
		m_GUI = guiService;
		InitializeComponent();
		pnlProgress.Visible = false;
		// Disposed fires on disposal and not only on close, so the SSH connection is released
		// either way.
		this.Disposed += OnClosed;
	}
	
	void OnClosed(object sender, EventArgs e)
	{
		if (m_Connection != null)
		{
			m_Connection.Dispose();
			m_Connection = null;
		}
	}

	/// <summary>
	/// Shows the progress panel and disables Make, which also tells CloseFormClick that a run is
	/// active. Then clears the log and starts the worker thread. The timer is switched on before
	/// the thread so status updates begin right away.
	/// </summary>
	protected void StartPreparation(string toolchainDir, string gccPath, string sysrootDir, string targetName, string qmakePath)
	{
		pnlProgress.Visible = true;
		btnMake.Enabled = false;
		
		try
		{
			if (m_Connection == null)
				throw new Exception("Please select a Linux computer you are targeting with the cross-toolchain.");
			
			string linuxMachineName = txtLinuxMachine.Text;
			string[] syncedDirectories = new string[] { "/lib", "/usr/include/qt4", "/usr/lib", "/usr/share/qt4/mkspecs"  };
			// Being false, this makes Synchronize set the copier's UseTarTransfer to true.
			bool syncMatchingLibs = false;

			txtProgress.Text = "";
			lock (m_Output)
				m_Output.Length = 0;
			
			updateStatusTracker.Enabled = true;
			m_Cancelled = false;
			new Thread(delegate()
				{
					RunSync(sysrootDir, syncedDirectories, syncMatchingLibs, linuxMachineName, qmakePath, gccPath, targetName);
				}).Start();
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}
	
	void OnLogMessage(object sender, string msg)
	{
		lock (m_Output)
			m_Output.AppendLine(msg);
	}

	void OnSyncProgress(RemoteCopier.ProgressInfo info)
	{
		// Throwing is the only way to stop the copy from this callback; the exception propagates
		// into the copier's call.
		if (m_Cancelled)
			throw new OperationCanceledException();
		
		string file = info.Path;
		if (file != null && file.StartsWith(m_SysrootDir, StringComparison.InvariantCultureIgnoreCase))
			file = file.Substring(m_SysrootDir.Length).Replace('\\', '/');

		switch (info.Kind)
		{
			case RemoteCopier.ProgressKind.Listing:
				m_StageText = string.Format("Scanning {0}...", m_SyncSubject);
				break;
			case RemoteCopier.ProgressKind.Transferring:
				m_StageText = string.Format("Synchronizing {0}...", m_SyncSubject); 
				if (file != null)
					lock (m_Output)
						m_Output.AppendLine(file);
				break;
			case RemoteCopier.ProgressKind.Finished:
				m_StageText = string.Format("Downloading external symbolic link targets for {0}...", m_SyncSubject);
				break;
		}
		
		m_CompletedBytesLastSeen = info.Transferred;
		m_TotalBytesLastSeen = info.Total;
	}
	
	/// <summary>
	/// Used as Synchronize's log callback. It queues the append on the UI thread, unlike
	/// OnLogMessage, which locks and appends directly on the caller's thread.
	/// </summary>
	void OnStage(string text)
	{
		this.BeginInvoke(new ThreadStart(delegate
		{ lock (m_Output) m_Output.AppendLine(text); }));
	}

	/// <summary>
	/// Used as Synchronize's stage callback, so the subject becomes, for example, "/lib (1/4)" and
	/// the stage text reads "Scanning /lib (1/4)...".
	/// </summary>
	void OnSetSyncSubject(string subject)
	{
		this.m_SyncSubject = subject;
	}

	/// <summary>
	/// Rewrites the embedded "qt_xxxxpath=" strings inside a qmake binary so that they point into
	/// the sysroot and toolchain. The file is edited byte-for-byte without changing its length. The
	/// library directory is chosen by version-specific checks first, then a search of the sysroot,
	/// then a fallback.
	/// </summary>
	public static void PatchQtConfig(string qmakeExe, string binDir, string sysrootDir, string targetName, int qtVersion)
	{
		string libRoot = sysrootDir + @"\lib";
		string usrLibRoot = sysrootDir + @"\usr\lib";
		
		string libDir;
		if(qtVersion == 4 && !string.IsNullOrEmpty(targetName) && Directory.Exists(Path.Combine(libRoot, targetName)))
			libDir = Path.Combine(libRoot, targetName);
		else if(qtVersion == 5 && !string.IsNullOrEmpty(targetName) && Directory.Exists(Path.Combine(usrLibRoot, targetName)))
			libDir = Path.Combine(usrLibRoot, targetName);
		else
		{
			libDir = null;
			try
			{
				// Example: sysrootDir "C:\tc\arm-linux\sysroot" gives the parent name "arm-linux",
				// so "C:\tc\arm-linux\sysroot\lib\arm-linux" is tried.
				string sysrootParentName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(sysrootDir));
				if (Directory.Exists(Path.Combine(libRoot, sysrootParentName)))
					libDir = Path.Combine(libRoot, sysrootParentName);
			}
			catch
			{
			}

			if (libDir == null)
			{
				try
				{
					// The break leaves only the scan of the current root, so a qualifying match
					// under usr\lib overwrites one found under lib. An exception, such as a
					// missing root, ends the whole scan and keeps whatever was found.
					foreach (var root in new string[] {libRoot, usrLibRoot})
					{

						foreach (string f in Directory.GetFiles(root, "libQt*.so", SearchOption.AllDirectories))
						{
							var dir = Path.GetDirectoryName(f);
							// The directory must be more than four characters longer than the
							// root. Example: with root "C:\s\lib", "C:\s\lib\arm" (4 extra) is
							// rejected and "C:\s\lib\arm-x" is accepted.
							if (dir.Length > root.Length + 4) //Should take at least one subdirectory
							{
								libDir = dir;
								break;
							}
						}
					}
				}
				catch
				{
				}
			}

			// If nothing was found, the plain lib directory is used, so libDir is never null
			// below.
			if (libDir == null)
				libDir = libRoot;
		}

		string includeDir;
		if(qtVersion == 4)
			includeDir = string.Format(@"{0}\usr\include\qt{1}", sysrootDir, qtVersion);
		else if(qtVersion == 5)
			includeDir = string.Format(@"{0}\usr\include\{1}\qt{2}", sysrootDir, targetName, qtVersion);
		else
		{
			try
			{
				// Only versions other than 4 and 5 get here. The first "qt*" directory under
				// usr\include is taken, and the default qt4 path is used if there is none or the
				// directory is missing.
				var candidates = Directory.GetDirectories(string.Format(@"{0}\usr\include", sysrootDir), "qt*");
				if (candidates.Length < 1)
					throw new Exception("No feasible QT include directories found. Reverting to default directory.");
				includeDir = candidates[0];
			}
			catch
			{
				includeDir = string.Format(@"{0}\usr\include\qt{1}", sysrootDir, 4);
			}
		}

			
		// Keys include the trailing '=' so that each matches the start of its embedded entry;
		// values use forward slashes for qmake.
		var replacements = new Dictionary<string, string>();
		
		replacements.Add("qt_prfxpath=", libDir.Replace('\\', '/'));
		replacements.Add("qt_epfxpath=", libDir.Replace('\\', '/'));

		replacements.Add("qt_hdrspath=", includeDir.Replace('\\', '/'));
		replacements.Add("qt_libspath=", libDir.Replace('\\', '/'));
		replacements.Add("qt_binspath=", binDir.Replace('\\', '/'));
 		replacements.Add("qt_stngpath=", Path.Combine(sysrootDir, @"etc\xdg").Replace('\\', '/'));
 		replacements.Add("qt_docspath=", Path.Combine(sysrootDir, string.Format(@"usr\share\qt{0}\doc", qtVersion)).Replace('\\', '/'));
 		replacements.Add("qt_datapath=", Path.Combine(sysrootDir, string.Format(@"usr\share\qt{0}", qtVersion)).Replace('\\', '/'));
 		replacements.Add("qt_trnspath=", Path.Combine(sysrootDir, string.Format(@"usr\share\qt{0}\translations", qtVersion)).Replace('\\', '/'));
		replacements.Add("qt_plugpath=", Path.Combine(sysrootDir, string.Format(@"usr\lib\{0}\qt{1}\plugins", targetName, qtVersion)).Replace('\\', '/'));
		replacements.Add("qt_impspath=", Path.Combine(sysrootDir, string.Format(@"usr\lib\{0}\qt{1}\imports", targetName, qtVersion)).Replace('\\', '/'));
		
		if(qtVersion == 5)
		{
			replacements.Add("qt_lbexpath=", binDir.Replace('\\', '/')); //libexec path
			replacements.Add("qt_hbinpath=", binDir.Replace('\\', '/')); //bin/host path
			replacements.Add("qt_hlibpath=", (libDir).Replace('\\', '/')); //libs/host path
			replacements.Add("qt_qml2path=", Path.Combine(libDir, string.Format("qt{0}\\qml", qtVersion)).Replace('\\', '/')); //QML 2.0 & QtQuick
			replacements.Add("qt_adatpath=", Path.Combine(libDir, string.Format("qt{0}", qtVersion)).Replace('\\', '/'));
			replacements.Add("qt_hdatpath=", Path.Combine(libDir, string.Format("qt{0}", qtVersion)).Replace('\\', '/'));
			replacements.Add("qt_tstspath=", Path.Combine(sysrootDir, @"usr\tests").Replace('\\', '/'));
			replacements.Add("qt_hpfxpath=", Path.Combine(sysrootDir, @"usr").Replace('\\', '/'));
			// An empty value is written as just the key followed by a zero byte.
			replacements.Add("qt_ssrtpath=", "");
			replacements.Add("qt_targspec=", "linux-g++");
			replacements.Add("qt_xmplpath=", Path.Combine(sysrootDir, string.Format(@"usr\lib\{0}\qt{1}\examples", targetName, qtVersion)).Replace('\\', '/'));
			
		}
		else if(qtVersion == 4)
		{	
			replacements.Add("qt_xmplpath=", Path.Combine(sysrootDir, string.Format(@"usr\lib\qt{0}\examples", qtVersion)).Replace('\\', '/'));
		}
		
		var data = File.ReadAllBytes(qmakeExe);
		// A key absent from the binary is skipped silently. Only a found key that cannot be
		// written raises an error.
		foreach(var key in replacements.Keys)
		{
			
			var idx = FindBytes(data, key);
			if((idx >= 0) && !ReplaceBytes(data, idx, key + replacements[key]))
				throw new Exception(String.Format("Cannot replace {0} in {1}!", key, qmakeExe));
		}
		File.WriteAllBytes(qmakeExe, data);
	}

	public static void CopyDirectory(string sourceDir, string destDir, bool copySubDirs, bool overwrite)
	{
		// Get the subdirectories for the specified directory.
		DirectoryInfo dir = new DirectoryInfo(sourceDir);
		DirectoryInfo[] subDirs = dir.GetDirectories();

		if (!dir.Exists)
		{
			throw new DirectoryNotFoundException(
				"Source directory does not exist or could not be found: "
				+ sourceDir);
		}

		if (!Directory.Exists(destDir))
		{
			Directory.CreateDirectory(destDir);
		}


		// Get the files in the directory and copy them to the new location.
		FileInfo[] files = dir.GetFiles();
		foreach (FileInfo file in files)
		{
			string temppath = Path.Combine(destDir, file.Name);
			file.CopyTo(temppath, overwrite);
		}

		// If copying subdirectories, copy them and their contents to new location.
		if (copySubDirs)
		{
			foreach (DirectoryInfo subDir in subDirs)
			{
				string temppath = Path.Combine(destDir, subDir.Name);
				CopyDirectory(subDir.FullName, temppath, copySubDirs, overwrite);
			}
		}
	}

	/// <summary>
	/// Returns the offset of the first UTF-8 match, or -1. Example: searching "ab" in bytes "xxab"
	/// gives 2. An empty pattern or an empty buffer gives -1.
	/// </summary>
	public static int FindBytes(byte[] buffer, string text)
	{
		if (string.IsNullOrEmpty(text) || buffer == null || buffer.Length == 0)
			return - 1;
		var pattern = Encoding.UTF8.GetBytes(text);
		for (int i = 0; i <= buffer.Length - pattern.Length; i++)
		{
			bool match = true;
			for (int j = 0; j < pattern.Length; j++)
			{
				if (buffer[i + j] != pattern[j])
				{
					match = false;
					break;
				}
			}
			if (match)
				return i;
		}
		return - 1;
	}
	
	/// <summary>
	/// Writes text at the offset and a zero byte straight after it, without moving any other bytes.
	/// Example: a 10-byte buffer, offset 2 and "abc" writes bytes 2 to 4 and sets byte 5 to 0. It
	/// returns false if the text plus its terminator would not fit before the end.
	/// </summary>
	public static bool ReplaceBytes(byte[] buffer, int offset, string text)
	{
		if (string.IsNullOrEmpty(text) || offset < 0 || offset >= buffer.Length)
			return false;
		var bytes = Encoding.UTF8.GetBytes(text);
		if (offset + bytes.Length >= buffer.Length)
			return false;
		for (int i = offset; i < offset + bytes.Length; i++)
			buffer[i] = bytes[i - offset];
		buffer[offset + bytes.Length] = 0; //Insert a 0-byte to terminate the string
		return true;
	}
	

	/// <summary>
	/// Runs on the worker thread. Both outcomes go back to the UI thread through BeginInvoke.
	/// Success closes the form; failure restores the input state and stops the timer so that the
	/// user can retry.
	/// </summary>
	protected void RunSync(string sysrootDir, string[] syncPaths, bool syncMatchingLibs, string hostName, string qmakePath, string gccPath, string targetName)
	{
		try
		{
			m_SysrootDir = sysrootDir;
			Synchronize(sysrootDir, syncPaths, syncMatchingLibs, hostName, qmakePath, gccPath, targetName, m_Connection,
			            new LogCallback(OnStage), new PairHandler<object, string>(OnLogMessage), new RemoteCopier.ProgressHandler(OnSyncProgress), new LogCallback(OnSetSyncSubject));

			BeginInvoke(new ThreadStart(delegate
			{
				MessageBox.Show("The cross-toolchain is now ready to build QT apps. Run " + Path.GetDirectoryName(gccPath) +
				                "\\qmake.bat <YourProject.pro> to generate a Makefile for your project.", "Information", MessageBoxButtons.OK,
				                MessageBoxIcon.Information);
				base.Close();
			}));
		}
		catch (Exception ex)
		{
			BeginInvoke(new ThreadStart(delegate
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				pnlProgress.Visible = false;
				btnMake.Enabled = true;
				updateStatusTracker.Enabled = false;
			}));
		}
	}

	private static void Synchronize(string sysrootDir, string[] syncPaths, bool syncMatchingLibs, string hostName, string qmakePath, string gccPath, string targetName,
	                                SshConnectionInfo connection, LogCallback log, PairHandler<object, string> messageHandler, RemoteCopier.ProgressHandler progressHandler, LogCallback stage)
	{
		// Example: gcc at "C:\tc\bin\arm-gcc.exe" gives toolchainDir "C:\tc". The patched copy is
		// then "C:\tc\bin\qmake.exe", and the selected qmake file itself is never modified.
		var toolchainDir = Path.GetDirectoryName(Path.GetDirectoryName(gccPath));
		var patchedQmake = Path.Combine(toolchainDir, @"bin\qmake.exe");
		File.Copy(qmakePath, patchedQmake, true);
		PatchQtConfig(patchedQmake, toolchainDir, sysrootDir, targetName, 4); //Let's just assume the user selected QT4 cross-compiler
		if (log != null)
		{
			log("----------");
			log("Done patching qmake.exe");
		}
		
		var sysrootInfoFile = Path.Combine(sysrootDir, "SysrootInfo.xml");
		
		var copier = new RemoteCopier(connection, "/tmp");
		// Tar transfer is chosen whenever matching libraries are not synced, so with
		// StartPreparation's fixed false it is always on.
		copier.UseTarTransfer = !syncMatchingLibs;
		if (messageHandler != null) copier.Log += messageHandler;
		if (progressHandler != null) copier.Progress += progressHandler;
		
		int progressCounter = 0;
		//Now let's sync the sysroot for Qt
		try
		{
			// The old info file is removed before syncing, so one is left only if the rewrite
			// below succeeds.
			if (File.Exists(sysrootInfoFile)) File.Delete(sysrootInfoFile);
		}
		catch
		{
		}
		// Each path is downloaded separately. A failure is logged and the loop continues with the
		// next path, so the run can finish with some directories missing.
		foreach (var file in syncPaths)
		{
			if (stage != null) stage(string.Format("{0} ({1}/{2})", file, ++progressCounter, syncPaths.Length));
			if (!string.IsNullOrEmpty(file) && file.StartsWith("/"))
			{
				var mapped = (sysrootDir + file).Replace('/', '\\');
				
				
				try
				{
					copier.Download(file, mapped, null, null, false);
				}
				catch (Exception ex)
				{
					log(ex.Message);
				}
			}
		}
		
		//Now creating the sysroot info file.
		try
		{
			// Records when and from which host the sysroot was filled; errors while writing it are
			// ignored.
			var xs = new XmlSerializer(typeof(SysrootInfo));
			
			using (var fs = File.Create(sysrootInfoFile))
			    xs.Serialize(fs, new SysrootInfo() {UpdateTime = DateTime.Now, HostNameOfOrigin = hostName});
		}
		catch
		{
		}
		
		if (log != null)
		{
			log("----------");
			log("Done updating sysroot");
		}
		
		//Generating mkspecs
		var mkspecDir = sysrootDir + @"/usr/share/qt4/mkspecs/" + targetName;
		// The other tool paths are derived from the gcc name. Example: "arm-gcc.exe" becomes
		// "arm-g++.exe", "arm-ar.exe", "arm-objcopy.exe" and "arm-strip.exe".
		WriteMkspec(mkspecDir, 4, gccPath,
		             gccPath.Replace(@"-gcc.exe", @"-g++.exe"), gccPath.Replace(@"-gcc.exe", @"-ar.exe"), 
		             gccPath.Replace(@"-gcc.exe", @"-objcopy.exe"), gccPath.Replace(@"-gcc.exe", @"-strip.exe"),
		             Path.GetDirectoryName(qmakePath), sysrootDir);
		
		
		if (log != null)
		{
			log("----------");
			log("Done creating mkspecs");
			log("----------");
			log("Finished. Done creating cross-toolchain");
		}
		
		// The batch file sets QMAKESPEC to the generated mkspec, adds the gcc directory to PATH
		// and passes all arguments to the patched qmake. It sits next to qmake.exe as qmake.bat,
		// which is the path the success message points to.
		File.WriteAllText(Path.ChangeExtension(patchedQmake, ".bat"),
			string.Format("@echo off\r\nset QMAKESPEC={0}\r\nset PATH=%PATH%;{1}\r\n\"{2}\" %*\r\n", mkspecDir.Replace('\\', '/'), Path.GetDirectoryName(gccPath), patchedQmake));
	}

	private void Copy(object sender, EventArgs e)
	{
		var dlg = new OpenFileDialog();
		dlg.FileName = txtLocalFile.Text;
		dlg.Filter = "qmake.exe | qmake.exe";
		if (dlg.ShowDialog() == DialogResult.OK)
			txtLocalFile.Text = dlg.FileName;
	}

	private void GccOutputFolderClick(object sender, EventArgs e)
	{
		var dlg = new FolderBrowserDialog();
		dlg.SelectedPath = txtGcc.Text;

		if (dlg.ShowDialog() == DialogResult.OK)
			txtGcc.Text = dlg.SelectedPath;
	}

	private void SelectHostClick(object sender, EventArgs e)
	{
	    var dlg = new HostSelectionDialog(m_GUI, false);
		dlg.SelectHost();
        
		if (dlg.m_Result == null || dlg.m_MachineData == null)
			return;
		
		if (m_Connection != null)
			m_Connection.Dispose();
		m_Connection = dlg.m_MachineData;
		txtLinuxMachine.Text = dlg.m_Result.HostName;
	}

	/// <summary>
	/// btnMake has DialogResult.OK, so each failed check resets DialogResult to None to keep the
	/// form open. The success path also resets it, because the form must stay open while the worker
	/// runs.
	/// </summary>
	private void MakeClick(object sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(txtLocalFile.Text))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show("The qmake.exe must be selected!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}
		if (!File.Exists(txtLocalFile.Text))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show(string.Format("The file \"{0}\" does not exist!", txtLocalFile.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}
		if (string.IsNullOrEmpty(txtGcc.Text))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show("The cross-toolchain's directory must be selected!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}
		if (!File.Exists(txtGcc.Text))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show(string.Format("The directory \"{0}\" does not exist!", txtGcc.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}
		// Example: "C:\tc\bin\arm-linux-gcc.exe" with target "arm-linux" gives toolchainDir
		// "C:\tc" and sysroot "C:\tc\arm-linux\sysroot".
		var toolchainDir = Path.GetDirectoryName(Path.GetDirectoryName(txtGcc.Text));
		var sysrootDir = string.Format(@"{0}\{1}\sysroot", toolchainDir, txtTarget.Text);

		
		if (!txtGcc.Text.EndsWith(@"-gcc.exe", StringComparison.InvariantCultureIgnoreCase))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show(string.Format(@"Gcc executable name should end with ""-gcc.exe""", txtGcc.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}

		if (!Directory.Exists(sysrootDir))
		{
			DialogResult = DialogResult.None;
			MessageBox.Show(string.Format("The directory \"{0}\" does not exist!", sysrootDir), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}

		if (m_Connection == null)
		{
			DialogResult = DialogResult.None;
			MessageBox.Show("Please specify the Linux machine you are targeting!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			return;
		}

		DialogResult = DialogResult.None;
		StartPreparation(toolchainDir, txtGcc.Text, sysrootDir, txtTarget.Text, txtLocalFile.Text);
	}

	/// <summary>
	/// Runs on the UI thread. It copies the shared fields once so that one tick uses a consistent
	/// set of values.
	/// </summary>
	private void UpdateStatusTick(object sender, EventArgs e)
	{
		var completed = m_CompletedBytesLastSeen;
		var total = m_TotalBytesLastSeen;
		var stageText = m_StageText;
		// Marquee is used when the total is unknown (0) or the counters are inconsistent, which
		// also avoids dividing by zero below.
		if (total == 0 || completed > total)
			progressBar1.Style = ProgressBarStyle.Marquee;
		else
		{
			progressBar1.Style = ProgressBarStyle.Continuous;
			// Example: 50 of 200 bytes with the default Maximum of 100 gives 50*100/200 = 25.
			progressBar1.Value = (int)(completed * progressBar1.Maximum / total);
			stageText += string.Format(" [{0}B/{1}B]", KeyValueSplitter.FormatSize(completed, false), KeyValueSplitter.FormatSize(total, false));
		}

		lblCurrentStage.Text = stageText;
		string output;
		
		lock (m_Output)
			output = m_Output.ToString();

		txtProgress.Text = output;
		// The caret is moved to the end so that the box scrolls to the newest line after the text
		// is replaced.
		txtProgress.SelectionStart = output.Length;
		txtProgress.SelectionLength = 0;
		txtProgress.ScrollToCaret();
	}

	/// <summary>
	/// When Make is enabled no run is active, so the form closes. Otherwise DialogResult is reset,
	/// because btnCancel would close the form, and only the cancel flag is set.
	/// </summary>
	private void CloseFormClick(object sender, EventArgs e)
	{
		if (btnMake.Enabled)
			Close();
		else
		{
			DialogResult = DialogResult.None;
			m_Cancelled = true;
		}
	}

	/// <summary>
	/// Example: ("C:\x", 5) gives "C:\x\Qt\v5", while version 0 gives "C:\x\Qt\Other".
	/// </summary>
	public static string BuildQtPath(string baseDir, int qtVersion)
	{
		string versionDir;
		if(qtVersion == 0)
			versionDir = "Other";
		else
			versionDir = "v" + qtVersion;

		return string.Format(@"{0}\Qt\{1}", baseDir, versionDir);
	}

	/// <summary>
	/// Creates the mkspec directory with a qplatformdefs.h that includes the stock linux-g++ one
	/// and a qmake.conf that points qmake at the cross tools. All paths are converted to forward
	/// slashes first.
	/// </summary>
	public static void WriteMkspec(string mkspecDir, int qtVersion, string gccPath, string gxxPath,
	                         string arPath, string objcopyPath, string stripPath, string qtBinDir, string sysrootDir)
	{
		qtBinDir = qtBinDir.Replace('\\', '/');
		sysrootDir = sysrootDir.Replace('\\', '/');
		gccPath = gccPath.Replace('\\', '/');
		gxxPath = gxxPath.Replace('\\', '/');
		arPath = arPath.Replace('\\', '/');
		objcopyPath = objcopyPath.Replace('\\', '/');
		stripPath = stripPath.Replace('\\', '/');

		Directory.CreateDirectory(mkspecDir);
		
		File.WriteAllText(Path.Combine(mkspecDir, "qplatformdefs.h"), "#include \"../linux-g++/qplatformdefs.h\"\r\n"	);
		using (var tw = File.CreateText(Path.Combine(mkspecDir, "qmake.conf")))
		{
			tw.WriteLine("#Generated QT specs file for cross-compiling");
			tw.WriteLine();
			tw.WriteLine("MAKEFILE_GENERATOR      = UNIX");
			tw.WriteLine("TARGET_PLATFORM         = unix");
			tw.WriteLine("TEMPLATE                = app");
			tw.WriteLine("CONFIG                  += qt warn_on release incremental link_prl");
			tw.WriteLine("QT                      += core gui");
			tw.WriteLine("QMAKE_INCREMENTAL_STYLE = sublib");
			tw.WriteLine();
			tw.WriteLine("QMAKE_DIR_SEP = /");
			tw.WriteLine("QMAKE_EXT_OBJ = .o");
			tw.WriteLine();
			tw.WriteLine("include(../common/linux.conf)");
			tw.WriteLine("include(../common/gcc-base-unix.conf)");
			tw.WriteLine("include(../common/g++-unix.conf)");
			tw.WriteLine();
			tw.WriteLine("# modifications to g++.conf");
			tw.WriteLine("QMAKE_CC                = {0}", gccPath);
			tw.WriteLine("QMAKE_CXX               = {0}", gxxPath);
			tw.WriteLine("QMAKE_LINK              = {0}", gxxPath);
			tw.WriteLine("QMAKE_LINK_SHLIB        = {0}", gxxPath);
			tw.WriteLine();
			tw.WriteLine("# modifications to linux.conf");
			tw.WriteLine("QMAKE_AR                = {0} cqs", arPath);
			tw.WriteLine("QMAKE_OBJCOPY           = {0}", objcopyPath);
			tw.WriteLine("QMAKE_STRIP             = {0}", stripPath);
			tw.WriteLine();
			//NOTE: it's crucial that these commands are cmd.exe-compatible
			tw.WriteLine("QMAKE_COPY\t\t\t\t= copy /y");
			tw.WriteLine("QMAKE_COPY_DIR\t\t\t= xcopy /s /q /y /i");
			// The escaped quotes around %1 end up as \" in qmake.conf.
			tw.WriteLine("QMAKE_MKDIR_CMD = if not exist \\\"%1\\\" mkdir \\\"%1\\\" & if not exist \\\"%1\\\" exit 1");
			tw.WriteLine("QMAKE_MOVE\t\t\t\t= move");
			tw.WriteLine("QMAKE_DEL_FILE\t\t\t= del");
			tw.WriteLine("QMAKE_MKDIR\t\t\t\t= mkdir");
			tw.WriteLine("QMAKE_DEL_DIR\t\t\t= rmdir");
			tw.WriteLine();
			tw.WriteLine("QMAKE_MOC\t\t\t\t= {0}/moc.exe", qtBinDir);
			tw.WriteLine("QMAKE_UIC\t\t\t\t= {0}/uic.exe", qtBinDir);
			tw.WriteLine("QMAKE_IDC\t\t\t\t= {0}/idc.exe", qtBinDir);
			tw.WriteLine("QMAKE_RCC\t\t\t\t= {0}/rcc.exe", qtBinDir);
			tw.WriteLine();
			tw.WriteLine("QMAKE_CFLAGS += -Wno-psabi");
			tw.WriteLine("QMAKE_CXXFLAGS += -Wno-psabi");
			
			// The Qt library directory is always the sysroot's usr/lib, whatever library directory
			// PatchQtConfig chose.
			tw.WriteLine("QMAKE_LIBDIR_QT       = {0}/usr/lib", sysrootDir);
			tw.WriteLine("load(qt_config)");
		}
	}

	private void BrowseGccClick(object sender, EventArgs e)
	{
		var dlg = new OpenFileDialog();
		dlg.FileName = txtGcc.Text;
		dlg.Filter = "GCC executables|*-gcc.exe";
		if (dlg.ShowDialog() == DialogResult.OK)
			txtGcc.Text = dlg.FileName;
	}

	/// <summary>
	/// Derives the target from the gcc file name. Example: "arm-linux-gnueabihf-gcc.exe" gives
	/// "arm-linux-gnueabihf". A name without a dash leaves the field unchanged, and path errors are
	/// ignored.
	/// </summary>
	private void GccTextChanged(object sender, EventArgs e)
	{
		try
		{
			string fileName = Path.GetFileNameWithoutExtension(txtGcc.Text);
			int lastDash = fileName.LastIndexOf('-');
			if (lastDash != -1)
				txtTarget.Text = fileName.Substring(0, lastDash);
		}
		catch
		{
		}
	}
	

	/// <summary>
	/// Disposes the designer components, which include the status timer.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Creates and lays out the controls and wires each event handler used above, such as Copy on
	/// btnLocalFile and UpdateStatusTick on the timer.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		var resources = new System.ComponentModel.ComponentResourceManager(typeof(CrossToolchainForm));
		this.btnLocalFile = new System.Windows.Forms.Button();
		this.txtLocalFile = new System.Windows.Forms.TextBox();
		this.label1 = new System.Windows.Forms.Label();
		this.txtGcc = new System.Windows.Forms.TextBox();
		this.label2 = new System.Windows.Forms.Label();
		this.txtLinuxMachine = new System.Windows.Forms.TextBox();
		this.btnSelectHost = new System.Windows.Forms.Button();
		this.label3 = new System.Windows.Forms.Label();
		this.btnMake = new System.Windows.Forms.Button();
		this.btnCancel = new System.Windows.Forms.Button();
		this.pnlProgress = new System.Windows.Forms.Panel();
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.txtProgress = new System.Windows.Forms.TextBox();
		this.lblCurrentStage = new System.Windows.Forms.Label();
		this.updateStatusTracker = new System.Windows.Forms.Timer(this.components);
		this.label4 = new System.Windows.Forms.Label();
		this.btnGcc = new System.Windows.Forms.Button();
		this.txtTarget = new System.Windows.Forms.TextBox();
		this.label5 = new System.Windows.Forms.Label();
		this.pnlProgress.SuspendLayout();
		this.SuspendLayout();
		// 
		// btnLocalFile
		// 
		this.btnLocalFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnLocalFile.Image = ((System.Drawing.Image)(resources.GetObject("btnLocalFile.Image")));
		this.btnLocalFile.Location = new System.Drawing.Point(389, 59);
		this.btnLocalFile.Name = "btnLocalFile";
		this.btnLocalFile.Size = new System.Drawing.Size(33, 23);
		this.btnLocalFile.TabIndex = 2;
		this.btnLocalFile.UseVisualStyleBackColor = true;
		this.btnLocalFile.Click += new System.EventHandler(this.Copy);
		// 
		// txtLocalFile
		// 
		this.txtLocalFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtLocalFile.Location = new System.Drawing.Point(12, 62);
		this.txtLocalFile.Name = "txtLocalFile";
		this.txtLocalFile.Size = new System.Drawing.Size(382, 20);
		this.txtLocalFile.TabIndex = 1;
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(13, 44);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(192, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Local Windows qmake.exe for MinGW:";
		// 
		// txtGcc
		// 
		this.txtGcc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtGcc.Location = new System.Drawing.Point(12, 103);
		this.txtGcc.Name = "txtGcc";
		this.txtGcc.Size = new System.Drawing.Size(382, 20);
		this.txtGcc.TabIndex = 3;
		this.txtGcc.TextChanged += new System.EventHandler(this.GccTextChanged);
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(9, 85);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(240, 13);
		this.label2.TabIndex = 0;
		this.label2.Text = "GCC executable from cross-compilation toolchain:";
		// 
		// txtLinuxMachine
		// 
		this.txtLinuxMachine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtLinuxMachine.Location = new System.Drawing.Point(12, 183);
		this.txtLinuxMachine.Name = "txtLinuxMachine";
		this.txtLinuxMachine.ReadOnly = true;
		this.txtLinuxMachine.Size = new System.Drawing.Size(341, 20);
		this.txtLinuxMachine.TabIndex = 5;
		// 
		// btnSelectHost
		// 
		this.btnSelectHost.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnSelectHost.Location = new System.Drawing.Point(347, 181);
		this.btnSelectHost.Name = "btnSelectHost";
		this.btnSelectHost.Size = new System.Drawing.Size(75, 23);
		this.btnSelectHost.TabIndex = 6;
		this.btnSelectHost.Text = "Select...";
		this.btnSelectHost.UseVisualStyleBackColor = true;
		this.btnSelectHost.Click += new System.EventHandler(this.SelectHostClick);
		// 
		// label3
		// 
		this.label3.AutoSize = true;
		this.label3.Location = new System.Drawing.Point(9, 167);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(131, 13);
		this.label3.TabIndex = 0;
		this.label3.Text = "Targeted remote machine:";
		// 
		// btnMake
		// 
		this.btnMake.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnMake.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.btnMake.Location = new System.Drawing.Point(188, 277);
		this.btnMake.Name = "btnMake";
		this.btnMake.Size = new System.Drawing.Size(153, 23);
		this.btnMake.TabIndex = 100;
		this.btnMake.Text = "Prepare cross-toolchain";
		this.btnMake.UseVisualStyleBackColor = true;
		this.btnMake.Click += new System.EventHandler(this.MakeClick);
		// 
		// btnCancel
		// 
		this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.btnCancel.Location = new System.Drawing.Point(347, 277);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new System.Drawing.Size(75, 23);
		this.btnCancel.TabIndex = 101;
		this.btnCancel.Text = "Cancel";
		this.btnCancel.UseVisualStyleBackColor = true;
		this.btnCancel.Click += new System.EventHandler(this.CloseFormClick);
		// 
		// pnlProgress
		// 
		this.pnlProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
		            | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.pnlProgress.Controls.Add(this.progressBar1);
		this.pnlProgress.Controls.Add(this.txtProgress);
		this.pnlProgress.Controls.Add(this.lblCurrentStage);
		this.pnlProgress.Location = new System.Drawing.Point(12, 12);
		this.pnlProgress.Name = "pnlProgress";
		this.pnlProgress.Size = new System.Drawing.Size(410, 259);
		this.pnlProgress.TabIndex = 21;
		this.pnlProgress.Visible = false;
		// 
		// progressBar1
		// 
		this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar1.Location = new System.Drawing.Point(6, 233);
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(401, 23);
		this.progressBar1.TabIndex = 2;
		// 
		// txtProgress
		// 
		this.txtProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
		            | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtProgress.Location = new System.Drawing.Point(6, 24);
		this.txtProgress.Multiline = true;
		this.txtProgress.Name = "txtProgress";
		this.txtProgress.ReadOnly = true;
		this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		this.txtProgress.Size = new System.Drawing.Size(401, 203);
		this.txtProgress.TabIndex = 1;
		this.txtProgress.WordWrap = false;
		// 
		// lblCurrentStage
		// 
		this.lblCurrentStage.AutoSize = true;
		this.lblCurrentStage.Location = new System.Drawing.Point(3, 5);
		this.lblCurrentStage.Name = "lblCurrentStage";
		this.lblCurrentStage.Size = new System.Drawing.Size(118, 13);
		this.lblCurrentStage.TabIndex = 0;
		this.lblCurrentStage.Text = "Synchronizing sysroot...";
		// 
		// updateStatusTracker
		// 
		this.updateStatusTracker.Tick += new System.EventHandler(this.UpdateStatusTick);
		// 
		// label4
		// 
		this.label4.AutoSize = true;
		this.label4.Location = new System.Drawing.Point(12, 11);
		this.label4.Name = "label4";
		this.label4.Size = new System.Drawing.Size(376, 13);
		this.label4.TabIndex = 102;
		this.label4.Text = "This tool will prepare your cross-compilation toolchain to build QT4 applications";
		// 
		// btnGcc
		// 
		this.btnGcc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnGcc.Image = ((System.Drawing.Image)(resources.GetObject("btnGcc.Image")));
		this.btnGcc.Location = new System.Drawing.Point(389, 101);
		this.btnGcc.Name = "btnGcc";
		this.btnGcc.Size = new System.Drawing.Size(33, 23);
		this.btnGcc.TabIndex = 2;
		this.btnGcc.UseVisualStyleBackColor = true;
		this.btnGcc.Click += new System.EventHandler(this.BrowseGccClick);
		// 
		// txtTarget
		// 
		this.txtTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
		            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtTarget.Location = new System.Drawing.Point(12, 144);
		this.txtTarget.Name = "txtTarget";
		this.txtTarget.Size = new System.Drawing.Size(407, 20);
		this.txtTarget.TabIndex = 3;
		// 
		// label5
		// 
		this.label5.AutoSize = true;
		this.label5.Location = new System.Drawing.Point(9, 126);
		this.label5.Name = "label5";
		this.label5.Size = new System.Drawing.Size(93, 13);
		this.label5.TabIndex = 0;
		this.label5.Text = "GNU target name:";
		// 
		// QtRaspberryCrossToolForm
		// 
		this.AcceptButton = this.btnMake;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.btnCancel;
		this.ClientSize = new System.Drawing.Size(434, 312);
		this.Controls.Add(this.pnlProgress);
		this.Controls.Add(this.btnGcc);
		this.Controls.Add(this.btnCancel);
		this.Controls.Add(this.btnMake);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.btnSelectHost);
		this.Controls.Add(this.txtLinuxMachine);
		this.Controls.Add(this.label5);
		this.Controls.Add(this.txtTarget);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.txtGcc);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.btnLocalFile);
		this.Controls.Add(this.txtLocalFile);
		this.Controls.Add(this.label4);
		this.MinimumSize = new System.Drawing.Size(400, 300);
		this.Name = "QtRaspberryCrossToolForm";
		this.ShowIcon = false;
		this.Text = "QT Cross-Compilation setup";
		this.pnlProgress.ResumeLayout(false);
		this.pnlProgress.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	/// <summary>
	/// Signature shared by the log and stage callbacks passed to Synchronize.
	/// </summary>
	public delegate void LogCallback(string text);
}
