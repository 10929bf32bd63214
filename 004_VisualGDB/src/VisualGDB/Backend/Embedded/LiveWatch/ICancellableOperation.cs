using System.ComponentModel;
using VisualGDBExpressions;
using VisualGDBExpressions.DataTypes;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDBExtensibility.Interop;
using VisualGDB.Common_GUI.WPF;
using VisualGDBCore.Embedded.Tool_Windows.WPF.LiveWatch.DataProviders;

namespace VisualGDB.Backend.Embedded.LiveWatch
{
	/// <summary>
	/// Long-running operation that reports its status through property change notifications and can
	/// be cancelled.
	/// </summary>
	public interface ICancellableOperation : INotifyPropertyChanged
	{
		BasicStatusMessage Status { get; }
		void Cancel();
	}
}
