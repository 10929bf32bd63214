using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

/// <summary>
/// Changes are announced through INotifyPropertyChanged, and entries are exposed as an asynchronous
/// operation instead of a ready collection.
/// </summary>
public interface IObservableStore<Ty> : xv, System.ComponentModel.INotifyPropertyChanged
{
    IAsyncOperation<Ty> Entries { get; }
}
