/*
 * Shows a modal dialog that saves a set of tracepoints as an XML file, either under the
 * application cache root or under the active solution's configuration folder. The controller wraps
 * each tracepoint with a display name, holds the set name and scope chosen by the user, and
 * performs the save. Clicking OK runs Complete; any exception it throws is reported and the dialog
 * stays open. Run throws OperationCanceledException unless the dialog returns true. Otherwise it
 * returns the delete-after-export choice, which lives in the shared tracing settings.
 */
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Controls.Basic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
    /// <summary>
    /// Interaction logic for TracepointSetExportWindow.xaml
    /// </summary>
    internal partial class TracepointSetExportWindow : Window
    {
        public const string TracepointSetFolderName = "TracepointSets";
        public TracepointSetExportWindow(ExportedTracepointSet tracepoints)
        {
            Controller = new ControllerImpl(tracepoints);
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        public static Result Run(ExportedTracepointSet tracepoints)
        {
            var window = new TracepointSetExportWindow(tracepoints);
            // ShowDialog returns a nullable bool, so both false and null count as cancellation
            // here.
            if(AppHost.ShowDialog(window) != true)
                throw new OperationCanceledException();
            return new Result { DeleteExportedTracepoints = window.Controller.DeleteAfterExport };
        }
        public class ControllerImpl : ObservableBase
        {
            public TracepointWrapper[] Tracepoints { get; }
            public class TracepointWrapper
            {
                PersistentTracepointCollection.TracepointRecord _Tracepoint;
                public string UserFriendlyName { get; }
                public TracepointWrapper(PersistentTracepointCollection.TracepointRecord t, Dictionary<ZalmeZa.FileFormats.TraceFiles.PersistentTracepointLocation, TraceViewingPreferences.TracepointCustomizationRecord> customizationDict)
                {
                    _Tracepoint = t;
                    // A non-null NameOverride from the customization record for this tracepoint's
                    // location takes priority; otherwise the cached user-friendly name is shown.
                    UserFriendlyName = customizationDict.GetOrDefault(t.Tracepoint.Location).NameOverride ?? t.Cache.UserFriendlyName;
                }
                public override string ToString() => UserFriendlyName;
            }

            string _TracepointSetName;
            bool _ExportToGlobalScope;

            readonly ExportedTracepointSet _Collection;

            /// <summary>
            /// Backed by the global tracing settings and saved on every change, so the choice
            /// persists beyond this dialog and Run can read it after the window closes.
            /// </summary>
            public bool DeleteAfterExport
            {
                get { return AppHost.ActionRunner.Settings.Tracing.DeleteExportedTracepoints; }
                set {
                    AppHost.ActionRunner.Settings.Tracing.DeleteExportedTracepoints = value;
                    AppHost.ActionRunner.Settings.Save();
                    OnPropertyChanged(nameof(DeleteAfterExport));
                }
            }
            public string TracepointSetName
            {
                get { return _TracepointSetName; }
                set
                {
                    _TracepointSetName = value;
                    OnPropertyChanged(nameof(TracepointSetName));
                }
            }
            public bool ExportToGlobalScope
            {
                get { return _ExportToGlobalScope; }
                set
                {
                    _ExportToGlobalScope = value;
                    OnPropertyChanged(nameof(ExportToGlobalScope));
                }
            }
            public ControllerImpl(ExportedTracepointSet tracepoints)
            {
                _Collection = tracepoints;
                // Customization may be null, in which case null is passed to every wrapper as the
                // dictionary.
                var customizationDict = _Collection.Customization?.ToOverridingDictionary(r => r.Location);
                Tracepoints = _Collection.Tracepoints.ArraySelect(t => new TracepointWrapper(t, customizationDict));
            }

            public void Complete()
            {
                if (string.IsNullOrEmpty(TracepointSetName))
                    throw new Exception("Please enter the tracepoint set name");

                // Global scope needs nothing else; solution scope throws when there is no active
                // session or no solution settings, which keeps the dialog open.
                var baseFolder = ExportToGlobalScope ? AppHost.CacheRoot : (AppHost.ActionRunner.ActiveSession?.SolutionSettings?.SolutionConfigurationFolder ?? throw new Exception("No solution found"));
                var folder = Path.Combine(baseFolder, TracepointSetFolderName);

                // The typed name is sanitized before ".xml" is appended, so the file name may
                // differ from the name stored inside the file.
                var fn = Path.Combine(folder, NativePath.SanitizeName(TracepointSetName, NativePath.SanitizeOptions.Default)) + ".xml";
                // Declining throws OperationCanceledException, which the OK handler catches like
                // any other error, so the user can pick another name.
                if(File.Exists(fn) && !Dialogs2.AskYesNo(fn + " already exists. Overwrite it?"))
                    throw new OperationCanceledException();

                _Collection.Name = TracepointSetName;
                // Creates TracepointSets on the first export to a scope; the save would fail
                // without it.
                Directory.CreateDirectory(folder);
                XmlTools.SaveObject(_Collection, fn);
            }
        }

        public struct Result
        {
            public bool DeleteExportedTracepoints;
        }

        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                Controller.Complete();
            }
            catch(Exception ex)
            {
                Dialogs2.ReportException(ex, true);
                // Cancelling the OK click keeps the window open so the name or scope can be
                // corrected.
                e.Cancel = true;
            }
        }
    }
}
