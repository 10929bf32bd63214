/*
 * Describes an operation that exposes a status message, raises property-change notifications and
 * can be cancelled.
 */
using System.ComponentModel;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDB.Common_GUI.WPF;
using Dravidor.GUI.WPF.Basics;

namespace VisualGDB.Backend.Embedded.LiveWatch
{
	public interface ICancellableOperation : INotifyPropertyChanged
	{
		BasicStatusMessage Status { get; }
		void Cancel();
	}
}
