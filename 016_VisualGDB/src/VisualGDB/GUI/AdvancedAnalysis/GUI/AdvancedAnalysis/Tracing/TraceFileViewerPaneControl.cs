// Stand-in (named in the README): the viewer of a recorded trace file (.vgdbtrace). The reader of
// its event records is in no part, so the pane names the file and says why it cannot be replayed.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	/// <summary>
	/// A recorded trace file (.vgdbtrace) opened as a document (TraceFileEditorFactory). A trace is
	/// viewed by replaying it through the IDE (Controller.GUIHost, ITracingGUIHost.
	/// StartTraceViewingSession); the reader of the trace file's event records is not in this build
	/// (see XMLTraceReport), so the pane names the file and says why it cannot be replayed.
	/// </summary>
	public class TraceFileViewerPaneControl : UserControl, GalleRio.GUI.IViewerPaneControl
	{
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

		public TraceFileViewerPaneControl()
		{
			Controller = new ControllerImpl();
			Content = _Status;
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl
		{
			/// <summary>
			/// The IDE side that a replay of the trace is started through and that shows its
			/// windows and source locations.
			/// </summary>
			public ITracingGUIHost GUIHost { get; set; }

			/// <summary>
			/// The full path of the trace file shown; null before a file is loaded and after Close.
			/// </summary>
			public string TraceFilePath { get; internal set; }
		}

		public void LoadDocument(string document)
		{
			Controller.TraceFilePath = Path.GetFullPath(document);
			if (!File.Exists(Controller.TraceFilePath))
				throw new FileNotFoundException("Trace file not found: " + Controller.TraceFilePath, Controller.TraceFilePath);
			_Status.Text = Controller.TraceFilePath + " cannot be replayed: this build has no reader for recorded trace files (the tracing session's report format is missing).";
		}

		public void Close()
		{
			Controller.TraceFilePath = null;
			_Status.Text = "";
		}
	}
}
