/*
 * Declares small shared data types. The modal response types are XML-serializable, and the Basic
 * variant turns its type and text into a status report. A summary pairs a modal response with the
 * results of batch debug jobs. A modal IDE request carries prompt and button texts and lets other
 * threads wait until it is answered. The remaining enums list editor layer kinds and action icons.
 */
using Dravidor;
using MeldeTia;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec;
using GardaTec.Dialogs;
using ZalmeZa;
using ZalmeZa.CodeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

namespace ZalmeZa.IDEControl
{
	/// <summary>
	/// Lets XmlSerializer write and read a Basic instance held in a field typed as the base class,
	/// such as ModalResponse.
	/// </summary>
	[XmlInclude(typeof(ModalResponseToUser.Basic))]
	public class ModalResponseToUser
	{
		public class Basic : ModalResponseToUser
		{
			public StatusReportType Type;
			public string Text;

			public StatusReport ToStatusMessage() => new StatusReport(Type, Text);
		}
	}

	public class SimplifiedIDEControlSummary
	{
		public ModalResponseToUser ModalResponse;
		public BatchDebugJobResult[] BatchJobResults;

		public record struct BatchDebugJobResult(string JobID, string Summary);
	}
}

namespace GardaTec
{
	public class ModalIDERequest : ObservableBase
	{
		public string Text { get; }
		public string AllowText { get; }
		public string DenyText { get; }

		bool? _Result;
		public bool? Result
		{
			get => _Result;
			private set { _Result = value; OnPropertyChanged(nameof(Result)); }
		}

		/// <summary>
		/// Created unsignaled and never reset, so once Complete runs, every current and later wait
		/// returns at once.
		/// </summary>
		public ManualResetEvent Completed { get; } = new ManualResetEvent(false);

		public ModalIDERequest(string text, string allowText, string denyText)
		{
			Text = text;
			AllowText = allowText;
			DenyText = denyText;
		}

		public void Complete(bool accept)
		{
			// Result is stored and PropertyChanged raised before the event is signaled, so a
			// thread woken by Completed reads the answer rather than null.
			Result = accept;
			Completed.Set();
		}
	}
}

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public enum LineLayoutLayerKind
	{
		InteractiveControls,
		BelowSelectionHighlight,
		DebuggerHighlights,
		SelectionHighlight,
		StaticOverlay
	}
}

namespace ZalmeZa
{
	/// <summary>
	/// The attribute's path groups these values under a common icon folder, as with the debugger
	/// icons below.
	/// </summary>
	[IconEnum(@"Common/Actions")]
	public enum CommonActionIcons
	{
		None,
		Favorite,
		Build,
		ViewLog,
		Edit
	}

	[IconEnum(@"Debugger/Actions")]
	public enum DebuggerActionIcons
	{
		None,
		Breakpoint,
		Start,
		UseAI
	}
}
