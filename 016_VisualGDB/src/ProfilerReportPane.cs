/*
 * Shows a profiling report in a document pane tied to the report file extension. LoadDocument
 * opens the file as a ProfilerReportFile, keeps it in _ProjectData and gives it to the viewer
 * control. Location requests from the viewer are passed to the backend, which opens the source
 * file. OnClose detaches the report from the viewer and then disposes both.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.AttachedProperties;
using GardaTec;
using LanlaLix;
using LanlaLix.GUI;
using LanlaLix.Logic;
using System;
using System.Runtime.Versioning;
using VisualGDB;
using VisualGDB.VSPackage;

internal class ProfilerReportPane: AutoCreateControlPane<VisualGDB.WPF.Profiler.ProfilingReportViewerControl>
{
	ProfilerReportFile _ProjectData;
	public const string ReportFileExtension = ".sprofreport";
	public ProfilerReportPane(System.IServiceProvider serviceProvider)
		:base(serviceProvider, typeof(PaneEditorFactory), ReportFileExtension)
	{
        editorControl.GoToLocation += Profiler_SourceCodeViewer_GoToLocation;
    }

	private void Profiler_SourceCodeViewer_GoToLocation(FunctionTreeViewer Sender, AddressInfo Location)
	{
		if(!string.IsNullOrEmpty(Location.SourceFile))
			try
			{
				((ServiceHost)AppHost.ActionRunner).GetBackend()?.OpenDocument(Location.SourceFile, Location.LineNumber + 1, -1, OpenDocumentFlags.None);
			}
			catch{}

	}

	protected override void OnClose()
	{
		// The report is detached before it is disposed, so the viewer no longer holds a disposed
		// file.
		editorControl.SetReportFile(null);
		editorControl.Dispose();
		_ProjectData?.Dispose();
		_ProjectData = null;
	}

	protected override void LoadDocument(string FileName)
	{
		// Any report loaded earlier is disposed before it is replaced.
		_ProjectData?.Dispose();
		_ProjectData = new ProfilerReportFile(FileName);
		editorControl.SetReportFile(_ProjectData);
	}
}
