/*
 * Declares an observable running task that raises property-change notifications and reports its
 * current result, which is null while there is none.
 */
using System;
using System.Windows.Forms;
using Dravidor;
using System.Security;
using MeldeTia.Tasks;

public interface IObservableTask<Ty> : IObservableModel, IRunningTask, System.ComponentModel.INotifyPropertyChanged
{
    Nullable<OperationResult2<Ty>> CurrentResult();
}
