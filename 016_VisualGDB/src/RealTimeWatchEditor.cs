/*
 * Opens a real-time watch report file and shows it in a RealTimeWatchToolControl; the report is
 * disposed as soon as the control has displayed it.
 */
using System;

using VisualGDB.VSPackage;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;

using LanlaLix.Logic;

internal class RealTimeWatchEditor : AutoCreateControlPane<RealTimeWatchToolControl>
{
	private ProfilerReportFile reportFile;
	
	public const string ReportExtension = ".rtw";
	
	public RealTimeWatchEditor(System.IServiceProvider serviceProvider) : base(serviceProvider, typeof(SettingsEditorFactory), ReportExtension) { }
	
	protected override void OnClose()
	{
		// On close, the control is notified with a null session, then any held report file is
		// disposed and dropped.
		editorControl.OnSessionStarted(null);
		
		reportFile?.Dispose();
		reportFile = null;
	}

	protected override void LoadDocument(string fileName)
	{
		reportFile?.Dispose();
		
		using (var report = new RealTimeWatchReport(fileName))
			editorControl.DisplayFixedReport(report);
	}
}
