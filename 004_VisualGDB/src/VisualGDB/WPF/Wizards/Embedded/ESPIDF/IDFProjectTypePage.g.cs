#pragma warning disable 1591

namespace VisualGDB.WPF.Wizards.Embedded.ESPIDF {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using Dravidor.GUI.Portable;
    using Dravidor.GUI.Portable.Dialogs;
    using Dravidor.GUI.Portable.FilesAndLists;

    internal class IDFProjectTypePage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;

        public IDFProjectTypePage(IWritableValueSource<VisualGDB.Wizard.Embedded.ESPIDF.ESPIDFProjectWizardPreferences> preferences)
        {
            this.InitializeComponent();
            this.DataContext = (object)(this.Controller = new IDFProjectTypePage.ControllerImpl((UIElement)this, preferences));
        }

        public IDFProjectTypePage.ControllerImpl Controller { get; private set; }

        private void FileSelector_MapPath(object sender, Dravidor.GUI.Portable.FilesAndLists.MapPathEventArgs e)
        {
            if (e.Direction == Dravidor.GUI.Portable.FilesAndLists.MapPathEventArgs.MappingDirection.ToString)
            {
                try
                {
                    e.Path = System.IO.Path.GetDirectoryName(e.Path);
                }
                catch
                {
                }
            }
            else if (!string.IsNullOrEmpty(e.Path))
                e.Path += "\\Makefile";
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/VisualGDBCore;component/wpf/wizards/embedded/espidf/idfprojecttypepage.xaml" +
                    "", System.UriKind.Relative);
            
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                ((Dravidor.GUI.Portable.FilesAndLists.FileSelector)(target)).MapPath += new System.EventHandler<Dravidor.GUI.Portable.FilesAndLists.MapPathEventArgs>(this.FileSelector_MapPath);
                return;
            }
            this._contentLoaded = true;
        }

        public class ControllerImpl : Dravidor.GUI.Portable.Dialogs.WizardPageController
        {
            private readonly IWritableValueSource<VisualGDB.Wizard.Embedded.ESPIDF.ESPIDFProjectWizardPreferences> _Preferences;

            private bool _ExistingProject;

            private string _ImportedProject;

            private bool _RelocateImportedProject;

            private bool _NewProject = true;

            public ControllerImpl(UIElement control, IWritableValueSource<VisualGDB.Wizard.Embedded.ESPIDF.ESPIDFProjectWizardPreferences> preferences) : base(control, "Project Type")
            {
                this._Preferences = preferences;
            }

            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (this.ExistingProject)
                {
                    if (string.IsNullOrEmpty(this.ImportedProject))
                        return "Please specify the project to import";

                    if (!System.IO.File.Exists(this.ImportedProject + "\\Makefile") 
                        && !System.IO.File.Exists(this.ImportedProject + "\\CMakeLists.txt"))
                        return "No Makefile or CMakeLists.txt in " + this.ImportedProject;
                }

                return base.CheckInputsAndReturnErrorIfAny();
            }

            public override void CommitPage(PageCommitMode commitMode)
            {
                base.CommitPage(commitMode);
            }

            public bool NewProject
            {
                get { return _NewProject; }
                set
                {
                    _NewProject = value;
                    OnPropertyChanged("NewProject");
                    RaiseUpdatePageVisibilityEvent();
                }
            }

            public bool UseCMake
            {
                get
                {
                    return _Preferences.Data.UseCMake;
                }
                set
                {
                    _Preferences.Data.UseCMake = value;
                    _Preferences.Fetch();
                    OnPropertyChanged("UseCMake");
                }
            }

            public bool ExistingProject
            {
                get { return _ExistingProject; }
                set
                {
                    _ExistingProject = value;
                    OnPropertyChanged("ExistingProject");
                    RaiseInputsValidChangedEvent();
                }
            }

            public string ImportedProject
            {
                get { return _ImportedProject; }
                set
                {
                    _ImportedProject = value;
                    OnPropertyChanged("ImportedProject");
                    RaiseInputsValidChangedEvent();
                }
            }

            public bool RelocateImportedProject
            {
                get { return _RelocateImportedProject; }
                set { _RelocateImportedProject = value; OnPropertyChanged("RelocateImportedProject");}
            }
        }
    }
}

#pragma warning restore 1591
