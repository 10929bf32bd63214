/*
 * A wizard page where the user picks the source of an Android project: an NDK sample, an existing
 * app or native-only folder, names for a new project, or a framework template. The SourceKind
 * setter shows the matching panel. Event handlers then fill shared state such as manifestProject,
 * subProjectDir and the combo boxes, which SelectedManifest, GetValidationError and the other
 * public properties read. Choosing a project folder loads its manifest and detects Gradle and
 * CMake layouts. It also starts a background thread that asks ndk-build for the source list and
 * hands the result back to the UI thread. OnBeforeCreate rechecks the chosen setup just before the
 * project is made and can cancel by throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VisualGDB;

using System.IO;
using System.Linq;
using VisualGDB.Android.Frameworks;
using System.Diagnostics;


internal class ProjectSourcePage : SourcePageBase
{
    /// <summary>
    /// Manifest summary shown as one row of the samples list and returned by SelectedManifest. The
    /// fields are public, and fsProjectPath_TextChanged overwrites projectDirectory after
    /// construction for Gradle subprojects.
    /// </summary>
    public class ManifestProject
    {
        public ManifestActivityReader manifestReader;
        public string projectDirectory;
        public string packageName;
        public string firstActivity;
        public string platformTarget;

        /// <summary>
        /// Gives the last folder name, e.g. a projectDirectory of C:\samples\demo yields "demo".
        /// This text fills the first column of the sample list.
        /// </summary>
        public override string ToString()
        {
            return Path.GetFileName(projectDirectory);
        }

        /// <summary>
        /// Entry used for native-only folders, where the caller sets only projectDirectory. The
        /// platform falls back to android-3, as in the manifest constructor.
        /// </summary>
        public ManifestProject()
        {
            platformTarget = "android-3";
            firstActivity = "";
            packageName = "";
        }

        /// <summary>
        /// Reads the manifest at manifestPath, and the project directory becomes the folder that
        /// holds it.
        /// </summary>
        public ManifestProject(string manifestPath)
        {
            ManifestActivityReader manifestInfo = new ManifestActivityReader(manifestPath, false);
            manifestReader = manifestInfo;
            projectDirectory = Path.GetDirectoryName(manifestPath);
            packageName = manifestInfo.PackageName;
            firstActivity = manifestInfo.MainActivity;
            // A manifest without a main activity gives an empty string, so list cells built from
            // this constructor never show null.
            if (firstActivity == null)
                firstActivity = "";
            int sdkVersion = manifestInfo.MinSdkVersion;
            // A missing minimum SDK version reads as 0 and falls back to 3. A value of 9 gives
            // platformTarget "android-9".
            if (sdkVersion == 0)
                sdkVersion = 3;
            platformTarget = string.Format("android-{0}", sdkVersion);
        }
    };

    /// <summary>
    /// Current mode, to be changed through SourceKind so the visible panel stays in step.
    /// </summary>
    ProjectMode sourceKind;
    /// <summary>
    /// Manifest of the existing project chosen in fsProjectPath. It is null when none was found or
    /// loading threw.
    /// </summary>
    ManifestProject manifestProject;
    /// <summary>
    /// Gradle subproject found under the chosen folder: "app" for a multi-project, "." when
    /// CMakeLists.txt sits at the root, or the name of the first subfolder holding CMakeLists.txt.
    /// It is null when there is none.
    /// </summary>
    string subProjectDir;
    /// <summary>
    /// When true, the default mode takes its manifest and its CMake flag from the SDK default
    /// template rather than the Gradle template.
    /// </summary>
    internal bool useSdkManifest = false;
    private bool usesCMake;
    private IContainer components;
    private Panel pnlNDKSample;
    private Label lblSelectSample;
    private ListView lvSamples;
    private ColumnHeader columnHeader1;
    private ColumnHeader columnHeader2;
    private ColumnHeader columnHeader3;
    private Panel pnlExistingProject;
    private FileSelector fsProjectPath;
    private Label lblProjectPath;
    private Label lblSourceFileHandling;
    private RadioButton rbBuildInPlace;
    private RadioButton rbCopySources;
    private Panel pnlNewProject;
    private TextBox txtLibraryName;
    private Label lblJNILib;
    private TextBox txtMainActivityName;
    private Label lblMainActivity;
    private TextBox txtAppName;
    private Label lblAppName;
    private TextBox txtPackageName;
    private Label lblPackageName;
    private Label lblProjectNames;
    private Label lblPrefixWarning;
    private ColumnHeader columnHeader4;
    private Label label1;
    private OpenFileDialog dlgBrowseNativeSources;
    private StringListControl lecSourceFiles;
    private ComboBox comboBox1;
    private Label label2;
    private TextBox txtNdkBuildArgs;
    private Label label3;
    private Panel pnlFramework;
    private ComboBox cbFramework;
    private Label label4;
    private Label label5;
    private ComboBox cbFrameworkTemplate;
    private CheckBox cbMakeWindowsConfigs;
    private PictureBox pictureBox1;
    private Panel pnlNoSamples;
    private LinkLabel linkLabel1;
    private Label label7;
    private Label label6;
    /// <summary>
    /// Default CMake source folder relative to the subproject; OnBeforeCreate resets it on every
    /// run.
    /// </summary>
    string cmakeSourceDir = "src/main/cpp";
    public WizardContext Context = null;

    public ProjectSourcePage()
    {
        InitializeComponent();
        ControlHelpers.x(new Control[] { rbCopySources, lblProjectNames });
        Text = "Project Source";
        // Changing the index from none to 0 fires comboBox1_SelectedIndexChanged, which sets the
        // path label and file filter for app projects.
        comboBox1.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds the sample and framework lists only for EnterMode.a; other modes keep the lists as
    /// they are.
    /// </summary>
    public override void OnEnter(SourcePageBase.EnterMode mode)
    {
        base.OnEnter(mode);

        if (mode == SourcePageBase.EnterMode.a)
        {
            try
            {
                lvSamples.Items.Clear();
                // Each subfolder of the NDK samples path is tried as a sample. The inner catch
                // skips one whose manifest fails to load, and the outer catch covers a missing
                // samples folder.
                foreach (string dir in Directory.GetDirectories(NdkTools.SamplesPath))
                {
                    string file = Path.Combine(dir, "AndroidManifest.xml");
                    try
                    {
                        ManifestProject info = new ManifestProject(file);
                        ListViewItem item = lvSamples.Items.Add(info.ToString());
                        // The Tag holds the ManifestProject so SelectedManifest can return it
                        // directly.
                        item.Tag = info;
                        item.SubItems.Add(info.packageName);
                        item.SubItems.Add(info.firstActivity);
                        item.SubItems.Add(info.platformTarget);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // The "missing samples" notice appears when no sample loaded at all.
            pnlNoSamples.Visible = lvSamples.Items.Count == 0;

            GetFrameworks(AppHost.ActionRunner.Settings.Android.Integration.FrameworksDir);
        }
    }

    /// <summary>
    /// Shows the samples panel for FromSample, the existing-project panel for JNIOnly, the name
    /// panel for the four new-project modes and the framework panel for WindowsPort. Any other mode
    /// shows none of them.
    /// </summary>
    public ProjectMode SourceKind
    {
        get
        {
            return sourceKind;
        }

        set
        {
            sourceKind = value;

            pnlNDKSample.Visible = (value == ProjectMode.FromSample);
            pnlExistingProject.Visible = (value == ProjectMode.JNIOnly);
            pnlNewProject.Visible = (value == ProjectMode.NewProject || value == ProjectMode.NewLibrary || value == ProjectMode.TestProject
                || value == ProjectMode.TestExecutable);
            pnlFramework.Visible = value == ProjectMode.WindowsPort;

            // A library has no activity or package, so only its library name stays editable.
            txtAppName.Enabled = txtMainActivityName.Enabled = txtPackageName.Enabled =
                lblAppName.Enabled = lblMainActivity.Enabled = lblPackageName.Enabled =
                    (value != ProjectMode.NewLibrary);
        }
    }

    public string SuggestedName
    {
        set
        {
            // Strips folder and extension, e.g. "C:\work\MyGame.vcxproj" gives "MyGame". When the
            // text changes, txtAppName_TextChanged refills the derived names.
            txtAppName.Text = Path.GetFileNameWithoutExtension(value);
        }
    }

    /// <summary>
    /// Lists only frameworks with at least one sample and selects the first. It then appends the
    /// install entry, so that entry always sits last and is not selected by default. If building
    /// the catalog throws, the exception is swallowed and the combo keeps its old items.
    /// </summary>
    void GetFrameworks(string frameworksDir)
    {
        try
        {
            AndroidFrameworkCatalog catalog = new AndroidFrameworkCatalog(frameworksDir);
            cbFramework.Items.Clear();
            foreach (AndroidFramework framework in catalog.GetFrameworks())
            {
                if (framework.Samples != null && framework.Samples.Length != 0)
                    cbFramework.Items.Add(framework);
            }
            if (cbFramework.Items.Count > 0)
                cbFramework.SelectedIndex = 0;
            cbFramework.Items.Add(new FrameworkInstallEntry(catalog));
        }
        catch
        {
        }
    }

    void lvSamples_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Stores the newly chosen sample's manifest in Context.z before refreshing the controls.
        if (Context != null)
            Context.z = SelectedManifest;
        UpdateControls();
    }

    /// <summary>
    /// Returns null when the page is complete, otherwise the message to show; which checks run
    /// depends on SourceKind.
    /// </summary>
    public override string GetValidationError()
    {
        switch (sourceKind)
        {
            case ProjectMode.FromSample:
                if (SelectedManifest == null)
                    return "Please select a sample to clone";
                else
                    return null;
            case ProjectMode.JNIOnly:
                // A native-only folder needs jni\Android.mk under the typed path. An exception
                // from the check is treated like a missing file.
                if (IsNativeOnly)
                {
                    string androidMk = fsProjectPath.Text + "\\jni\\Android.mk";
                    try
                    {
                        if (File.Exists(androidMk))
                            return null;
                    }
                    catch
                    {
                    }
                    return androidMk + " does not exist";
                }

                // For app projects the manifest loaded in fsProjectPath_TextChanged must exist. It
                // is also null when loading it threw.
                if (manifestProject == null)
                    return "AndroidManifest.xml not found or could not be loaded";
                return null;

            case ProjectMode.NewProject:
            case ProjectMode.TestProject:
                if (txtAppName.Text == "")
                    return "Missing app name";
                return null;

            case ProjectMode.NewLibrary:
                if (txtLibraryName.Text == "")
                    return "Missing library name";
                return null;

            case ProjectMode.WindowsPort:
                if (!(cbFramework.SelectedItem is AndroidFramework))
                    return "No Android Framework Selected";
                if (!(cbFrameworkTemplate.SelectedItem is AdvancedProjectTemplate))
                    return "No Project Sample Selected";
                return null;

            // Modes without a case here, such as TestExecutable, always get this message.
            default:
                return "Not implemented";
        }
    }


    /// <summary>
    /// Builds the answer for the current mode on every read. For the default mode and WindowsPort,
    /// this parses the manifest file from disk each time.
    /// </summary>
    public ManifestProject SelectedManifest
    {
        get
        {
            if (sourceKind == ProjectMode.JNIOnly)
            {
                // Native-only folders have no manifest, so only the directory is filled and the
                // other fields keep the parameterless defaults.
                if (IsNativeOnly)
                    return new ManifestProject()
                    {
                        projectDirectory = fsProjectPath.Text
                    };

                return manifestProject;
            }

            // The enum's default mode reads one of two bundled templates, chosen by
            // useSdkManifest. The Gradle template keeps its manifest under app\src\main.
            if (sourceKind == default(ProjectMode))
            {
                if (useSdkManifest)
                    return new ManifestProject(Path.Combine(AndroidTemplatePaths.DefaultTemplate, "AndroidManifest.xml"));
                else
                    return new ManifestProject(Path.Combine(AndroidTemplatePaths.GradleTemplate, "app\\src\\main\\AndroidManifest.xml"));
            }

            if (sourceKind == ProjectMode.WindowsPort)
            {
                AndroidFramework framework = SelectedFramework;
                AdvancedProjectTemplate tmpl = SelectedTemplate;
                if (framework == null || tmpl == null)
                    return null;

                // The manifest lies in the template's ProjectRoot, relative to the folder of the
                // framework's XML file. An XML file at D:\fw\fw.xml with root samples\demo gives
                // D:\fw\samples\demo\AndroidManifest.xml.
                return new ManifestProject(
                    Path.Combine(Path.GetDirectoryName(framework.XMLFilePath), tmpl.ProjectRoot) +
                    "\\AndroidManifest.xml");
            }
            else
            {
                // Remaining modes read the sample list, which allows at most one selected item. A
                // Tag of another type yields null.
                if (lvSamples.SelectedItems.Count == 0)
                    return null;

                ListViewItem item = lvSamples.SelectedItems[0];
                if (item == null)
                    return null;

                return item.Tag as ManifestProject;
            }
        }
    }

    /// <summary>
    /// Turns the file picked in the selector into the project folder: C:\proj\AndroidManifest.xml
    /// becomes C:\proj. A native-only pick of C:\proj\jni\Android.mk climbs two levels, also to
    /// C:\proj.
    /// </summary>
    void fsProjectPath_ActualPathChanged(object sender, ref string path)
    {
        if (!IsNativeOnly)
            path = Path.GetDirectoryName(path);
        else
            path = Path.GetDirectoryName(Path.GetDirectoryName(path));
    }

    /// <summary>
    /// Runs on every path change. It clears the previous detection, finds the manifest and any
    /// Gradle subproject, loads the manifest and starts the source scan. UpdateControls runs even
    /// when a step throws.
    /// </summary>
    void fsProjectPath_TextChanged(object sender, EventArgs e)
    {
        manifestProject = null;
        subProjectDir = null;

        try
        {
            string filePath = Path.Combine(fsProjectPath.Text, "AndroidManifest.xml");
            // gradlew.bat marks a Gradle project; without it, only a root AndroidManifest.xml
            // counts.
            if (File.Exists(Path.Combine(fsProjectPath.Text, "gradlew.bat")))     //Gradle project
            {
                if (!File.Exists(filePath))     //gradle multi-project
                {
                    // May return null, in which case File.Exists below is false and the project
                    // counts as not found.
                    filePath = GradleProject.FindManifest(fsProjectPath.Text, "app");
                    if (filePath != null)
                    {
                        subProjectDir = "app";
                    }
                }
                else if (File.Exists(Path.Combine(fsProjectPath.Text, "CMakeLists.txt"))) // Gradle CMake project
                {
                    subProjectDir = ".";
                }
                else    //Gradle single-project
                {
                    string[] subdirs = Directory.GetDirectories(fsProjectPath.Text);
                    // Takes the first subfolder returned by Directory.GetDirectories that holds
                    // CMakeLists.txt; later matches are ignored.
                    var cmakeDir = subdirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "CMakeLists.txt")));
                    if (cmakeDir != null)
                        subProjectDir = Path.GetFileName(cmakeDir);     //Gradle CMake project
                }
            }

            if (File.Exists(filePath))
            {
                manifestProject = new ManifestProject(filePath);
                if (Context != null)
                    Context.z = manifestProject;

                if (!string.IsNullOrEmpty(subProjectDir))
                {
                    // With a subproject, the project directory is the chosen root rather than the
                    // folder where the manifest was found.
                    manifestProject.projectDirectory = fsProjectPath.Text; //Gradle multi-project
                }
                // The scan runs on its own thread and gets the path as it is now, so a later path
                // change starts a separate scan.
                new System.Threading.Thread(sources_proc).Start(fsProjectPath.Text);
            }
            else
                lecSourceFiles.Values = null;
        }
        catch
        {
        }
        UpdateControls();
    }

    void UpdateSourceFiles(List<string> files)
    {
        // A null list clears the import list.
        if (files != null)
            lecSourceFiles.Values = files.ToArray();
        else
            lecSourceFiles.Values = null;
    }

    /// <summary>
    /// Runs ndk-build with DUMP_LOCAL_SRC_FILES in the project folder passed as obj and reads the
    /// last output line as the source list. The result is posted with BeginInvoke, because controls
    /// may be touched only on the UI thread.
    /// </summary>
    void sources_proc(object obj)
    {
        List<string> files = null;
        // The lambda captures the local files, so when it runs it sees the list built below.
        Action updateCallback = () => { UpdateSourceFiles(files); };
        try
        {
            ProcessRunner2 runner = new ProcessRunner2(NdkTools.NdkBuildPath, "DUMP_LOCAL_SRC_FILES",
                (string)obj, null, null, true);
            var output = runner.ReadOutputLines(true, false);

            if (output != null && output.Count > 0)
            {
                // Only the last output line is parsed; earlier lines are ignored.
                string[] lines = KeyValueSplitter.SplitArguments(output[output.Count - 1]).ToArray();
                files = new List<string>();

                string path = (string)obj;
                foreach (string i in lines)
                {
                    // Keeps only entries beginning with ../ or ..\, cuts those three characters
                    // and joins the rest to the project path. Under C:\proj, "../src/a.c" becomes
                    // C:\proj\src/a.c; other entries are dropped.
                    if (i.StartsWith("../") || i.StartsWith("..\\"))
                    {
                        string file = Path.Combine(path, i.Substring(3));
                        files.Add(file);
                    }
                }
                // With empty output nothing is posted and the import list keeps its earlier
                // contents; any error is swallowed.
                BeginInvoke(updateCallback);
            }
        }
        catch { }
    }

    public bool CopySourcesChecked
    {
        get
        {
            return rbCopySources.Checked;
        }
    }

    public bool UsesWindowsPort
    {
        get
        {
            var framework = SelectedFramework;
            // True only when the selected framework has a Windows port and the box is checked.
            return framework != null && framework.WindowsPort != null && cbMakeWindowsConfigs.Checked;
        }
    }

    public List<string> SourceFilesToImport
    {
        get
        {
            // Copies the import list, skipping null entries.
            List<string> result = new List<string>();
            foreach (var i in lecSourceFiles.Values)
                if (i != null)
                    result.Add(i);
            return result;
        }
    }

    void txtAppName_TextChanged(object sender, EventArgs e)
    {
        // Refills the package, activity and library names on every app name change, overwriting
        // manual edits in those boxes.
        string activityName = txtAppName.Text;
        ProcessTag(txtPackageName, activityName);
        ProcessTag(txtMainActivityName, activityName);
        ProcessTag(txtLibraryName, activityName);
    }

    /// <summary>
    /// Sanitizes the name into an identifier and formats it into the box's Tag. A Tag of "{0}"
    /// gives the bare name, while the package box's Tag adds a fixed package prefix. Boxes without
    /// a string Tag are left alone.
    /// </summary>
    void ProcessTag(TextBox textBox, string name)
    {
        name = NativePath.SanitizeName(name, NativePath.SanitizeOptions.Identifier);
        string tag = textBox.Tag as string;
        if (tag != null)
        {
            textBox.Text = string.Format(tag, name);
        }
    }

    /// <summary>
    /// Builds the placeholder map used when filling project templates.
    /// </summary>
    public Dictionary<string, string> BuildTemplateReplacements()
    {
        Dictionary<string, string> List = new Dictionary<string, string>();
        List["LIBNAME"] = txtLibraryName.Text;
        List["APPNAME"] = txtAppName.Text;
        List["MAINACTIVITY"] = txtMainActivityName.Text;

        string pkg = txtPackageName.Text;

        List["PACKAGENAME"] = pkg;
        // Applies JNI symbol escaping: underscores become _1 before dots become _, so the new
        // underscores are not escaped again. "com.my_app" gives com_my_1app.
        List["PACKAGEJNI"] = pkg.Replace("_", "_1").Replace('.', '_');
        List["MAINACTIVITYJNI"] = txtMainActivityName.Text.Replace("_", "_1");
        // The package as a folder path, e.g. com.my_app becomes com\my_app.
        List["PACKAGEPATH"] = pkg.Replace('.', '\\');

        return List;
    }

    void txtLibraryName_TextChanged(object sender, EventArgs e)
    {
        // Shows the warning for names such as "libfoo".
        lblPrefixWarning.Visible = txtLibraryName.Text.StartsWith("lib");
    }

    public bool IsNativeOnly
    {
        get
        {
            // Index 1 is the native-only entry of comboBox1.
            return comboBox1.SelectedIndex == 1;
        }
    }

    void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Switches the path label and the browse filter between native-only mode (Android.mk) and
        // app mode (manifest or gradlew.bat).
        if (IsNativeOnly)
        {
            label2.Text = "Project path (containing the JNI folder with Android.mk):";
            fsProjectPath.Filter = "Android.mk|Android.mk|All files (*.*)|*.*";
        }
        else
        {
            fsProjectPath.Filter = "AndroidManifest.xml/gradlew.bat|AndroidManifest.xml;gradlew.bat|All files (*.*)|*.*";
            label2.Text = "Project path (containing AndroidManifest.xml or gradlew.bat):";
        }

        UpdateControls();
    }

    public string NdkBuildArguments
    {
        get
        {
            // Extra ndk-build arguments apply only to existing projects; other modes get null.
            if (sourceKind == ProjectMode.JNIOnly)
                return txtNdkBuildArgs.Text;
            return null;
        }
    }

    public bool UsesCMake
    {
        get
        {
            return usesCMake;
        }

        private set
        {
            usesCMake = value;
        }
    }

    public string CmakeSourceDir
    {
        get
        {
            return cmakeSourceDir;
        }

        private set
        {
            cmakeSourceDir = value;
        }
    }

    public override void OnBeforeCreate(SourcePageBase.CreationStage stage)
    {
        // Checks run only at the default creation stage, and the base is called in every case.
        // UsesCMake and CmakeSourceDir are recomputed from scratch each time, so earlier runs
        // leave nothing behind.
        if (stage == default(SourcePageBase.CreationStage))
        {
            UsesCMake = false;  //Reset to default value
            CmakeSourceDir = "src/main/cpp";

            if (sourceKind == ProjectMode.JNIOnly) //Autodetect CMake project and default paths
            {
                if (!string.IsNullOrEmpty(subProjectDir))
                {
                    // A CMakeLists.txt at the subproject root means CMake with an empty source
                    // dir; one under src/main/cpp keeps the default dir. With subProjectDir "."
                    // the chosen folder itself is checked.
                    if (File.Exists(Path.Combine(fsProjectPath.Text, subProjectDir + "\\CMakeLists.txt")))
                    {
                        UsesCMake = true;
                        CmakeSourceDir = "";
                    }
                    else if (File.Exists(Path.Combine(fsProjectPath.Text, subProjectDir + "/src/main/cpp/CMakeLists.txt")))
                        UsesCMake = true;
                }

                if (UsesCMake)
                {
                    // Locates CMake and may prompt the user; the result is not stored here.
                    CcacheOptions.GetCMakePath(CcacheOptions.CMakeLocatorFlag.Dedicated, CcacheOptions.LocateMode.Prompt);
                }
                else
                {
                    // ndk-build projects are probed for TARGET_CXX in the subproject folder if
                    // there is one, otherwise in the chosen folder. A null value or an exception
                    // counts as failure.
                    NdkBuildVariableQuery detection = new NdkBuildVariableQuery(
                        string.IsNullOrEmpty(subProjectDir) ? fsProjectPath.Text : Path.Combine(fsProjectPath.Text, subProjectDir),
                        txtNdkBuildArgs.Text);

                    bool ok = false;
                    try
                    {
                        ok = detection.GetVariable("TARGET_CXX", new Dictionary<string, bool>(), null, null, null) != null;
                    }
                    catch
                    {
                    }

                    // If the user declines, OperationCanceledException aborts creation.
                    if (!ok && !Dialogs2.Confirm("Could not detect the compiler version from your make file. You may need to specify additional build arguments (e.g. NDK_MODULE_PATH). Ignore and continue?"))
                        throw new OperationCanceledException();
                }
            }
            else if (sourceKind == ProjectMode.WindowsPort)
            {
                var framework = SelectedFramework;
                if (framework != null && framework.WindowsPort != null && cbMakeWindowsConfigs.Checked)
                {
                    // The IDE version must lie within the framework's MinVSVersion to MaxVSVersion
                    // range. Outside it, creation stops with a message naming the version from
                    // GetVSVersionByRevision.
                    int nextVersion = AppHost.ActionRunner.IdeVersion;
                    if (nextVersion < framework.WindowsPort.MinVSVersion)
                        throw new Exception("Creating Windows ports for this framework requires Visual Studio " + GetVSVersionByRevision(framework.WindowsPort.MinVSVersion).ToString() + " or later.");
                    if (nextVersion > framework.WindowsPort.MaxVSVersion)
                        throw new Exception("Creating Windows ports for this framework requires Visual Studio " + GetVSVersionByRevision(framework.WindowsPort.MaxVSVersion).ToString() + " or earlier.");
                }
            }
            else if (sourceKind == default(ProjectMode))
            {
                // The default mode uses CMake exactly when the SDK template was chosen.
                UsesCMake = useSdkManifest;
            }
            // The final flag is copied to Context.c2 in every mode.
            if (Context != null)
                Context.c2 = UsesCMake;
        }

        base.OnBeforeCreate(stage);
    }

    /// <summary>
    /// Maps a revision number to a product year, e.g. 12 gives 2013; numbers without a case, such
    /// as 13, come back unchanged.
    /// </summary>
    static int GetVSVersionByRevision(int rev)
    {
        switch (rev)
        {
            case 8:
                return 2005;
            case 9:
                return 2008;
            case 10:
                return 2010;
            case 11:
                return 2012;
            case 12:
                return 2013;
            case 14:
                return 2015;
            case 15:
                return 15;
        }
        return rev;
    }

    /// <summary>
    /// Picking the install entry first clears the selection. This raises the handler again with no
    /// item, which empties the template list. It then may ask for and save a frameworks folder and
    /// runs the installer, and a successful install reloads the list. Any exception is shown in a
    /// dialog.
    /// </summary>
    void flvAndroidFrameworks_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            if (cbFramework.SelectedItem is FrameworkInstallEntry)
            {
                FrameworkInstallEntry bitem = cbFramework.SelectedItem as FrameworkInstallEntry;
                cbFramework.SelectedIndex = -1;

                if (string.IsNullOrEmpty(bitem.frameworks.Directory))
                {
                    if (!Dialogs2.AskYesNo("The framework directory is not defined. Do you want to define it now?"))
                        return;

                    AndroidFrameworksSelection dlg = new AndroidFrameworksSelection(null);
                    if (dlg.ShowDialogTracked() != DialogResult.OK)
                        return;

                    AppHost.ActionRunner.Settings.Android.Integration.FrameworksDir = dlg.FrameworksDirectory;
                    AppHost.ActionRunner.Settings.Save();

                    // The entry's catalog is replaced so the installer targets the newly chosen
                    // folder.
                    bitem.frameworks = new AndroidFrameworkCatalog(dlg.FrameworksDirectory);
                }
                if (AndroidFrameworkInstaller.InstallFramework(bitem.frameworks))
                    this.GetFrameworks(AppHost.ActionRunner.Settings.Android.Integration.FrameworksDir);
            }
            else
            {
                UpdateControls();

                cbFrameworkTemplate.Items.Clear();
                AndroidFramework framework = cbFramework.SelectedItem as AndroidFramework;
                if (framework != null && framework.Samples != null)
                    foreach (AdvancedProjectTemplate sample in framework.Samples)
                    {
                        cbFrameworkTemplate.Items.Add(sample);
                    }
                // Selecting the first template fires cbFrameworkTemplate_SelectedIndexChanged,
                // which updates the manifest and the Windows-port box.
                if (cbFrameworkTemplate.Items.Count > 0)
                    cbFrameworkTemplate.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            Dialogs2.ShowException(ex);
        }
    }

    void cbFrameworkTemplate_SelectedIndexChanged(object sender, EventArgs e)
    {
        UpdateControls();

        // Stores the manifest for the chosen template in Context.z.
        if (Context != null)
            Context.z = SelectedManifest;

        // The Windows-port box is shown and checked only for frameworks with a port; for others it
        // is hidden and unchecked.
        cbMakeWindowsConfigs.Checked = cbMakeWindowsConfigs.Visible = SelectedFramework != null && SelectedFramework.WindowsPort != null;
    }

    public AndroidFramework SelectedFramework
    {
        get
        {
            return cbFramework.SelectedItem as AndroidFramework;
        }
    }

    public AdvancedProjectTemplate SelectedTemplate
    {
        get
        {
            return cbFrameworkTemplate.SelectedItem as AdvancedProjectTemplate;
        }
    }

    public string SubProjectDir
    {
        get
        {
            return subProjectDir;
        }
    }

    void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start("http://docs.example/KB/ndksamples/");
    }

    /// <summary>
    /// Placeholder item kept last in cbFramework; picking it starts the install flow instead of
    /// choosing a framework.
    /// </summary>
    private class FrameworkInstallEntry
    {
        public AndroidFrameworkCatalog frameworks;
        public FrameworkInstallEntry(AndroidFrameworkCatalog value)
        {
            frameworks = value;
        }

        public override string ToString()
        {
            return "(install more Android frameworks)";
        }
    }

    /// <summary>
    /// 清理所有正在使用的资源。
    /// </summary>
    /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProjectSourcePage));
        this.pnlNDKSample = new System.Windows.Forms.Panel();
        this.pnlNoSamples = new System.Windows.Forms.Panel();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.label7 = new System.Windows.Forms.Label();
        this.label6 = new System.Windows.Forms.Label();
        this.lvSamples = new System.Windows.Forms.ListView();
        this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
        this.lblSelectSample = new System.Windows.Forms.Label();
        this.pnlExistingProject = new System.Windows.Forms.Panel();
        this.txtNdkBuildArgs = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.comboBox1 = new System.Windows.Forms.ComboBox();
        this.label2 = new System.Windows.Forms.Label();
        this.lblProjectPath = new System.Windows.Forms.Label();
        this.lecSourceFiles = new StringListControl();
        this.fsProjectPath = new FileSelector();
        this.label1 = new System.Windows.Forms.Label();
        this.lblSourceFileHandling = new System.Windows.Forms.Label();
        this.rbBuildInPlace = new System.Windows.Forms.RadioButton();
        this.rbCopySources = new System.Windows.Forms.RadioButton();
        this.pnlNewProject = new System.Windows.Forms.Panel();
        this.lblPrefixWarning = new System.Windows.Forms.Label();
        this.txtLibraryName = new System.Windows.Forms.TextBox();
        this.lblJNILib = new System.Windows.Forms.Label();
        this.txtMainActivityName = new System.Windows.Forms.TextBox();
        this.lblMainActivity = new System.Windows.Forms.Label();
        this.txtAppName = new System.Windows.Forms.TextBox();
        this.lblAppName = new System.Windows.Forms.Label();
        this.txtPackageName = new System.Windows.Forms.TextBox();
        this.lblPackageName = new System.Windows.Forms.Label();
        this.lblProjectNames = new System.Windows.Forms.Label();
        this.dlgBrowseNativeSources = new System.Windows.Forms.OpenFileDialog();
        this.pnlFramework = new System.Windows.Forms.Panel();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.cbMakeWindowsConfigs = new System.Windows.Forms.CheckBox();
        this.label5 = new System.Windows.Forms.Label();
        this.cbFrameworkTemplate = new System.Windows.Forms.ComboBox();
        this.cbFramework = new System.Windows.Forms.ComboBox();
        this.label4 = new System.Windows.Forms.Label();
        this.pnlNDKSample.SuspendLayout();
        this.pnlNoSamples.SuspendLayout();
        this.pnlExistingProject.SuspendLayout();
        this.pnlNewProject.SuspendLayout();
        this.pnlFramework.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        // 
        // pnlNDKSample
        // 
        this.pnlNDKSample.Controls.Add(this.pnlNoSamples);
        this.pnlNDKSample.Controls.Add(this.lvSamples);
        this.pnlNDKSample.Controls.Add(this.lblSelectSample);
        this.pnlNDKSample.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlNDKSample.Location = new System.Drawing.Point(3, 3);
        this.pnlNDKSample.Name = "pnlNDKSample";
        this.pnlNDKSample.Padding = new System.Windows.Forms.Padding(3);
        this.pnlNDKSample.Size = new System.Drawing.Size(477, 442);
        this.pnlNDKSample.TabIndex = 0;
        // 
        // pnlNoSamples
        // 
        this.pnlNoSamples.Anchor = System.Windows.Forms.AnchorStyles.None;
        this.pnlNoSamples.Controls.Add(this.linkLabel1);
        this.pnlNoSamples.Controls.Add(this.label7);
        this.pnlNoSamples.Controls.Add(this.label6);
        this.pnlNoSamples.Location = new System.Drawing.Point(80, 160);
        this.pnlNoSamples.Name = "pnlNoSamples";
        this.pnlNoSamples.Size = new System.Drawing.Size(309, 104);
        this.pnlNoSamples.TabIndex = 2;
        this.pnlNoSamples.Visible = false;
        // 
        // linkLabel1
        // 
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new System.Drawing.Point(50, 68);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(209, 13);
        this.linkLabel1.TabIndex = 2;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Click here for instructions on installing them";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // label7
        // 
        this.label7.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(19, 47);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(272, 13);
        this.label7.TabIndex = 1;
        this.label7.Text = "Your Android NDK does not include the project samples.";
        // 
        // label6
        // 
        this.label6.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.label6.AutoSize = true;
        this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label6.Location = new System.Drawing.Point(38, 12);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(222, 25);
        this.label6.TabIndex = 0;
        this.label6.Text = "Missing NDK samples";
        // 
        // lvSamples
        // 
        this.lvSamples.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.lvSamples.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.columnHeader1,
        this.columnHeader2,
        this.columnHeader3,
        this.columnHeader4});
        this.lvSamples.FullRowSelect = true;
        this.lvSamples.GridLines = true;
        this.lvSamples.HideSelection = false;
        this.lvSamples.Location = new System.Drawing.Point(3, 22);
        this.lvSamples.Margin = new System.Windows.Forms.Padding(0);
        this.lvSamples.MultiSelect = false;
        this.lvSamples.Name = "lvSamples";
        this.lvSamples.Size = new System.Drawing.Size(471, 417);
        this.lvSamples.TabIndex = 1;
        this.lvSamples.UseCompatibleStateImageBehavior = false;
        this.lvSamples.View = System.Windows.Forms.View.Details;
        this.lvSamples.SelectedIndexChanged += new System.EventHandler(this.lvSamples_SelectedIndexChanged);
        // 
        // columnHeader1
        // 
        this.columnHeader1.Text = "Sample";
        this.columnHeader1.Width = 120;
        // 
        // columnHeader2
        // 
        this.columnHeader2.Text = "Package Name";
        this.columnHeader2.Width = 160;
        // 
        // columnHeader3
        // 
        this.columnHeader3.Text = "First activity";
        this.columnHeader3.Width = 160;
        // 
        // columnHeader4
        // 
        this.columnHeader4.Text = "Minimal platform";
        this.columnHeader4.Width = 93;
        // 
        // lblSelectSample
        // 
        this.lblSelectSample.AutoSize = true;
        this.lblSelectSample.Location = new System.Drawing.Point(3, 3);
        this.lblSelectSample.Margin = new System.Windows.Forms.Padding(3);
        this.lblSelectSample.Name = "lblSelectSample";
        this.lblSelectSample.Size = new System.Drawing.Size(194, 13);
        this.lblSelectSample.TabIndex = 0;
        this.lblSelectSample.Text = "Please select a sample project to clone:";
        // 
        // pnlExistingProject
        // 
        this.pnlExistingProject.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlExistingProject.Controls.Add(this.txtNdkBuildArgs);
        this.pnlExistingProject.Controls.Add(this.label3);
        this.pnlExistingProject.Controls.Add(this.comboBox1);
        this.pnlExistingProject.Controls.Add(this.label2);
        this.pnlExistingProject.Controls.Add(this.lblProjectPath);
        this.pnlExistingProject.Controls.Add(this.lecSourceFiles);
        this.pnlExistingProject.Controls.Add(this.fsProjectPath);
        this.pnlExistingProject.Controls.Add(this.label1);
        this.pnlExistingProject.Controls.Add(this.lblSourceFileHandling);
        this.pnlExistingProject.Controls.Add(this.rbBuildInPlace);
        this.pnlExistingProject.Controls.Add(this.rbCopySources);
        this.pnlExistingProject.Location = new System.Drawing.Point(0, 0);
        this.pnlExistingProject.Name = "pnlExistingProject";
        this.pnlExistingProject.Size = new System.Drawing.Size(480, 445);
        this.pnlExistingProject.TabIndex = 1;
        // 
        // txtNdkBuildArgs
        // 
        this.txtNdkBuildArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtNdkBuildArgs.Location = new System.Drawing.Point(178, 422);
        this.txtNdkBuildArgs.Name = "txtNdkBuildArgs";
        this.txtNdkBuildArgs.Size = new System.Drawing.Size(296, 20);
        this.txtNdkBuildArgs.TabIndex = 8;
        // 
        // label3
        // 
        this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(6, 425);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(166, 13);
        this.label3.TabIndex = 7;
        this.label3.Text = "Additional arguments to ndk-build:";
        // 
        // comboBox1
        // 
        this.comboBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox1.FormattingEnabled = true;
        this.comboBox1.Items.AddRange(new object[] {
        "App with AndroidManifest.xml and one or more activities",
        "Native-only library without any activities or Java code"});
        this.comboBox1.Location = new System.Drawing.Point(81, 6);
        this.comboBox1.Name = "comboBox1";
        this.comboBox1.Size = new System.Drawing.Size(396, 21);
        this.comboBox1.TabIndex = 6;
        this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(9, 30);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(292, 13);
        this.label2.TabIndex = 2;
        this.label2.Text = "Project path (containing AndroidManifest.xml or gradlew.bat):";
        // 
        // lblProjectPath
        // 
        this.lblProjectPath.AutoSize = true;
        this.lblProjectPath.Location = new System.Drawing.Point(9, 9);
        this.lblProjectPath.Name = "lblProjectPath";
        this.lblProjectPath.Size = new System.Drawing.Size(66, 13);
        this.lblProjectPath.TabIndex = 0;
        this.lblProjectPath.Text = "Project type:";
        // 
        // lecSourceFiles
        // 
        this.lecSourceFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.lecSourceFiles.EndAddPath = false;
        this.lecSourceFiles.Location = new System.Drawing.Point(6, 163);
        this.lecSourceFiles.MinimumSize = new System.Drawing.Size(200, 54);
        this.lecSourceFiles.Name = "lecSourceFiles";
        this.lecSourceFiles.NoDriveLetters = true;
        this.lecSourceFiles.Size = new System.Drawing.Size(468, 253);
        this.lecSourceFiles.TabIndex = 5;
        // 
        // fsProjectPath
        // 
        this.fsProjectPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        ((ControlBase2)this.fsProjectPath).CheckFileExistence = false;
        this.fsProjectPath.Filter = "AndroidManifest.xml or gradlew.bat|AndroidManifest.xml;gradlew.bat|All files (*.*" +
            ")|*.*";
        this.fsProjectPath.Location = new System.Drawing.Point(9, 46);
        this.fsProjectPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.fsProjectPath.SelectorName = "fsProjectPath";
        ((ControlBase2)this.fsProjectPath).RootFolder = null;
        this.fsProjectPath.Size = new System.Drawing.Size(465, 24);
        this.fsProjectPath.TabIndex = 1;
        this.fsProjectPath.FilePathChanged += new FileSelector.FilePathChangedHandler(this.fsProjectPath_ActualPathChanged);
        this.fsProjectPath.FileNameChanged += new System.EventHandler(this.fsProjectPath_TextChanged);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(9, 139);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(231, 13);
        this.label1.TabIndex = 4;
        this.label1.Text = "Additional source files to import to Visual Studio:";
        // 
        // lblSourceFileHandling
        // 
        this.lblSourceFileHandling.AutoSize = true;
        this.lblSourceFileHandling.Location = new System.Drawing.Point(9, 73);
        this.lblSourceFileHandling.Name = "lblSourceFileHandling";
        this.lblSourceFileHandling.Size = new System.Drawing.Size(103, 13);
        this.lblSourceFileHandling.TabIndex = 3;
        this.lblSourceFileHandling.Text = "Source file handling:";
        // 
        // rbBuildInPlace
        // 
        this.rbBuildInPlace.AutoSize = true;
        this.rbBuildInPlace.Checked = true;
        this.rbBuildInPlace.Location = new System.Drawing.Point(27, 112);
        this.rbBuildInPlace.Name = "rbBuildInPlace";
        this.rbBuildInPlace.Size = new System.Drawing.Size(201, 17);
        this.rbBuildInPlace.TabIndex = 2;
        this.rbBuildInPlace.TabStop = true;
        this.rbBuildInPlace.Text = "Build the project in its original location";
        this.rbBuildInPlace.UseVisualStyleBackColor = true;
        // 
        // rbCopySources
        // 
        this.rbCopySources.AutoSize = true;
        this.rbCopySources.Location = new System.Drawing.Point(27, 89);
        this.rbCopySources.Name = "rbCopySources";
        this.rbCopySources.Size = new System.Drawing.Size(271, 17);
        this.rbCopySources.TabIndex = 2;
        this.rbCopySources.Text = "Copy source files to {ProductName} project directory";
        this.rbCopySources.UseVisualStyleBackColor = true;
        // 
        // pnlNewProject
        // 
        this.pnlNewProject.Controls.Add(this.lblPrefixWarning);
        this.pnlNewProject.Controls.Add(this.txtLibraryName);
        this.pnlNewProject.Controls.Add(this.lblJNILib);
        this.pnlNewProject.Controls.Add(this.txtMainActivityName);
        this.pnlNewProject.Controls.Add(this.lblMainActivity);
        this.pnlNewProject.Controls.Add(this.txtAppName);
        this.pnlNewProject.Controls.Add(this.lblAppName);
        this.pnlNewProject.Controls.Add(this.txtPackageName);
        this.pnlNewProject.Controls.Add(this.lblPackageName);
        this.pnlNewProject.Controls.Add(this.lblProjectNames);
        this.pnlNewProject.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlNewProject.Location = new System.Drawing.Point(3, 3);
        this.pnlNewProject.Name = "pnlNewProject";
        this.pnlNewProject.Size = new System.Drawing.Size(477, 442);
        this.pnlNewProject.TabIndex = 2;
        // 
        // lblPrefixWarning
        // 
        this.lblPrefixWarning.AutoSize = true;
        this.lblPrefixWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblPrefixWarning.ForeColor = System.Drawing.Color.Red;
        this.lblPrefixWarning.Location = new System.Drawing.Point(21, 144);
        this.lblPrefixWarning.Name = "lblPrefixWarning";
        this.lblPrefixWarning.Size = new System.Drawing.Size(382, 13);
        this.lblPrefixWarning.TabIndex = 5;
        this.lblPrefixWarning.Text = "Warning! The JNI library name should not contain the \"lib\" prefix..";
        // 
        // txtLibraryName
        // 
        this.txtLibraryName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtLibraryName.Location = new System.Drawing.Point(154, 111);
        this.txtLibraryName.Name = "txtLibraryName";
        this.txtLibraryName.Size = new System.Drawing.Size(320, 20);
        this.txtLibraryName.TabIndex = 4;
        this.txtLibraryName.Tag = "{0}";
        this.txtLibraryName.TextChanged += new System.EventHandler(this.txtLibraryName_TextChanged);
        // 
        // lblJNILib
        // 
        this.lblJNILib.AutoSize = true;
        this.lblJNILib.Location = new System.Drawing.Point(21, 114);
        this.lblJNILib.Name = "lblJNILib";
        this.lblJNILib.Size = new System.Drawing.Size(85, 13);
        this.lblJNILib.TabIndex = 1;
        this.lblJNILib.Text = "JNI library name:";
        // 
        // txtMainActivityName
        // 
        this.txtMainActivityName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtMainActivityName.Location = new System.Drawing.Point(154, 85);
        this.txtMainActivityName.Name = "txtMainActivityName";
        this.txtMainActivityName.Size = new System.Drawing.Size(320, 20);
        this.txtMainActivityName.TabIndex = 3;
        this.txtMainActivityName.Tag = "{0}";
        // 
        // lblMainActivity
        // 
        this.lblMainActivity.AutoSize = true;
        this.lblMainActivity.Location = new System.Drawing.Point(21, 88);
        this.lblMainActivity.Name = "lblMainActivity";
        this.lblMainActivity.Size = new System.Drawing.Size(98, 13);
        this.lblMainActivity.TabIndex = 1;
        this.lblMainActivity.Text = "Main activity name:";
        // 
        // txtAppName
        // 
        this.txtAppName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAppName.Location = new System.Drawing.Point(154, 33);
        this.txtAppName.Name = "txtAppName";
        this.txtAppName.Size = new System.Drawing.Size(320, 20);
        this.txtAppName.TabIndex = 1;
        this.txtAppName.TextChanged += new System.EventHandler(this.txtAppName_TextChanged);
        // 
        // lblAppName
        // 
        this.lblAppName.AutoSize = true;
        this.lblAppName.Location = new System.Drawing.Point(21, 36);
        this.lblAppName.Name = "lblAppName";
        this.lblAppName.Size = new System.Drawing.Size(118, 13);
        this.lblAppName.TabIndex = 1;
        this.lblAppName.Text = "User-friendly app name:";
        // 
        // txtPackageName
        // 
        this.txtPackageName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtPackageName.Location = new System.Drawing.Point(154, 59);
        this.txtPackageName.Name = "txtPackageName";
        this.txtPackageName.Size = new System.Drawing.Size(320, 20);
        this.txtPackageName.TabIndex = 2;
        this.txtPackageName.Tag = "com.visualgdb.example.{0}";
        // 
        // lblPackageName
        // 
        this.lblPackageName.AutoSize = true;
        this.lblPackageName.Location = new System.Drawing.Point(21, 62);
        this.lblPackageName.Name = "lblPackageName";
        this.lblPackageName.Size = new System.Drawing.Size(82, 13);
        this.lblPackageName.TabIndex = 1;
        this.lblPackageName.Text = "Package name:";
        // 
        // lblProjectNames
        // 
        this.lblProjectNames.AutoSize = true;
        this.lblProjectNames.Location = new System.Drawing.Point(6, 9);
        this.lblProjectNames.Name = "lblProjectNames";
        this.lblProjectNames.Size = new System.Drawing.Size(301, 13);
        this.lblProjectNames.TabIndex = 0;
        this.lblProjectNames.Text = "{ProductName} will create a project using the following names:";
        // 
        // dlgBrowseNativeSources
        // 
        this.dlgBrowseNativeSources.Filter = "Source files|*.c;*.cpp;*.h|All files|*.*";
        this.dlgBrowseNativeSources.Multiselect = true;
        // 
        // pnlFramework
        // 
        this.pnlFramework.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlFramework.Controls.Add(this.pictureBox1);
        this.pnlFramework.Controls.Add(this.cbMakeWindowsConfigs);
        this.pnlFramework.Controls.Add(this.label5);
        this.pnlFramework.Controls.Add(this.cbFrameworkTemplate);
        this.pnlFramework.Controls.Add(this.cbFramework);
        this.pnlFramework.Controls.Add(this.label4);
        this.pnlFramework.Location = new System.Drawing.Point(0, 0);
        this.pnlFramework.Name = "pnlFramework";
        this.pnlFramework.Size = new System.Drawing.Size(480, 448);
        this.pnlFramework.TabIndex = 9;
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new System.Drawing.Point(6, 71);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(32, 32);
        this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.pictureBox1.TabIndex = 4;
        this.pictureBox1.TabStop = false;
        // 
        // cbMakeWindowsConfigs
        // 
        this.cbMakeWindowsConfigs.AutoSize = true;
        this.cbMakeWindowsConfigs.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
        this.cbMakeWindowsConfigs.Location = new System.Drawing.Point(44, 75);
        this.cbMakeWindowsConfigs.Name = "cbMakeWindowsConfigs";
        this.cbMakeWindowsConfigs.Size = new System.Drawing.Size(348, 24);
        this.cbMakeWindowsConfigs.TabIndex = 3;
        this.cbMakeWindowsConfigs.Text = "Create a Windows port additionally to Android";
        this.cbMakeWindowsConfigs.UseVisualStyleBackColor = true;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(9, 43);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(86, 13);
        this.label5.TabIndex = 2;
        this.label5.Text = "Project template:";
        // 
        // cbFrameworkTemplate
        // 
        this.cbFrameworkTemplate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.cbFrameworkTemplate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFrameworkTemplate.FormattingEnabled = true;
        this.cbFrameworkTemplate.Location = new System.Drawing.Point(101, 39);
        this.cbFrameworkTemplate.Name = "cbFrameworkTemplate";
        this.cbFrameworkTemplate.Size = new System.Drawing.Size(373, 21);
        this.cbFrameworkTemplate.TabIndex = 1;
        this.cbFrameworkTemplate.SelectedIndexChanged += new System.EventHandler(this.cbFrameworkTemplate_SelectedIndexChanged);
        // 
        // cbFramework
        // 
        this.cbFramework.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.cbFramework.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFramework.FormattingEnabled = true;
        this.cbFramework.Location = new System.Drawing.Point(101, 6);
        this.cbFramework.Name = "cbFramework";
        this.cbFramework.Size = new System.Drawing.Size(373, 21);
        this.cbFramework.TabIndex = 1;
        this.cbFramework.SelectedIndexChanged += new System.EventHandler(this.flvAndroidFrameworks_SelectedIndexChanged);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(9, 9);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(62, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "Framework:";
        // 
        // AndroidProjectSourcePage
        // 
        this.Controls.Add(this.pnlNDKSample);
        this.Controls.Add(this.pnlFramework);
        this.Controls.Add(this.pnlExistingProject);
        this.Controls.Add(this.pnlNewProject);
        this.Name = "AndroidProjectSourcePage";
        this.Size = new System.Drawing.Size(483, 448);
        this.pnlNDKSample.ResumeLayout(false);
        this.pnlNDKSample.PerformLayout();
        this.pnlNoSamples.ResumeLayout(false);
        this.pnlNoSamples.PerformLayout();
        this.pnlExistingProject.ResumeLayout(false);
        this.pnlExistingProject.PerformLayout();
        this.pnlNewProject.ResumeLayout(false);
        this.pnlNewProject.PerformLayout();
        this.pnlFramework.ResumeLayout(false);
        this.pnlFramework.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);

    }

    #endregion
}
