/*
 * Carries a status to CreateCustomStatusPresenter handlers; a handler supplies its own presenter
 * by setting CreatedPresenter.
 */
using System;
using MeldeTia;

namespace Dravidor.GUI.WPF.Controls.Status
{
	public class CreateCustomStatusPresenterEventArgs : EventArgs
	{
		public readonly OperationStatusReporter.StatusBase Status;
		public object CreatedPresenter { get; set; }

		public CreateCustomStatusPresenterEventArgs(OperationStatusReporter.StatusBase status)
		{
			this.Status = status;
		}
	}
}
