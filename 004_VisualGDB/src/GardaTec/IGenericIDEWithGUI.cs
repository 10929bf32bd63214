using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using ZalmeZa.Documents;

namespace GardaTec
{
	/// <summary>
	/// The IDE as the portable tool windows see it: its GUI service, its own services (IDE), the
	/// token colors of its editor, its trace views (TracingGUI, null when it has none), and opening
	/// a file in its editor. The IDE package hands it in.
	/// </summary>
	public interface IGenericIDEWithGUI
	{
		PortableGUIService GUIService { get; }
		IProjectServiceHostFeatures IDE { get; }
		IEnumColorManager TokenColors { get; }
		Debugging.Tracing.ITracingGUI TracingGUI { get; }

		/// <summary>
		/// Opens the file in the IDE's editor at line and column (-1: no position). options is
		/// how the IDE opens it (null: its default way); activate false leaves the editor behind
		/// the window that asked.
		/// </summary>
		void OpenFile(DocumentPath path, int line = -1, int column = -1, object options = null, bool activate = true);
	}
}
