/*
 * Tracks file transfers for one SSH session and exposes them to the UI. A TransferObject wraps
 * each queued TransferContext: it turns the context's status, sizes and direction into display
 * values and raises PropertyChanged for them. The owner calls SendUpdateEventsAndGetStatistics
 * periodically. That single pass refreshes every row, adds up totals, and drops cancelled
 * transfers from ActiveTransfers. Pausing, cancelling and retrying all go to the session's
 * TransferManager. AddTransfer, or a transfer queued by Retry, makes the panel visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using static TransferManager;

namespace SmarTTY.GUI.Backend
{
    public class SCPController : System.ComponentModel.INotifyPropertyChanged, ICloseableElement
    {
        /// <summary>
        /// Gives access to the session's TransferManager, which is used for pause state, cancelling
        /// and requeuing.
        /// </summary>
        SessionWrapper _Session;

        public string Title => "SCP Transfers";

        public ObservableCollection<TransferObject> ActiveTransfers { get; } = new ObservableCollection<TransferObject>();

        public SCPController(SessionWrapper sessionWrapper)
        {
            _Session = sessionWrapper;
        }

        public enum MainImageType
        {
            None,
            Up,
            Down,
            Done,
            Error
        }

        public enum OverlayImageType
        {
            None,
            Clock,
            Pause
        }

        public struct ImagePair
        {
            public MainImageType Main { get; }
            public OverlayImageType Overlay { get; }

            public ImagePair(MainImageType main, OverlayImageType overlay = OverlayImageType.None)
            {
                this.Main = main;
                this.Overlay = overlay;
            }
        }

        /// <summary>
        /// One displayed row, holding a reference to its controller so it can reach the
        /// TransferManager and remove itself from ActiveTransfers.
        /// </summary>
        public class TransferObject : System.ComponentModel.INotifyPropertyChanged
        {
            readonly SCPController _Controller;

            public TransferObject(SCPController controller, TransferContext ctx)
            {
                this._Controller = controller;
                this._Context = ctx;
            }

            public string LocalFile => _Context.localName;

            public string RemoteFile => _Context.remoteName;

            public string Size => SizeFormatter.Format(_Context.size, false);
            public string TransferRate => SizeFormatter.Format(_Context.transferRate, false) + "B/s";
            /// <summary>
            /// Error, Cancelled and any other status fall to the default branch and show the Error
            /// image.
            /// </summary>
            public ImagePair Images
            {
                get
                {
                    switch (_Context.status)
                    {
                        case TransferStatus.InProgress:
                            // The pause overlay reflects the TransferManager's global pause flag,
                            // not a per-transfer state, so every in-progress row shows it
                            // together.
                            return new ImagePair(_Context.isDownload ? MainImageType.Down : MainImageType.Up, _Controller._Session.TransferManager.IsPaused() ? OverlayImageType.Pause : OverlayImageType.None);
                        case TransferStatus.Pending:
                            return new ImagePair(_Context.isDownload ? MainImageType.Down : MainImageType.Up, OverlayImageType.Clock);
                        case TransferStatus.Cancelled:
                        default:
                            return new ImagePair(MainImageType.Error);
                        case TransferStatus.Completed:
                            return new ImagePair(MainImageType.Done);
                    }
                }
            }
            /// <summary>
            /// This is a floating-point division, so a zero size gives NaN or infinity rather than
            /// an exception. For example, 100 of 400 bytes gives 0.25; any status other than
            /// InProgress gives 0.
            /// </summary>
            public double Progress => _Context.status == TransferStatus.InProgress ? (double)_Context.transferred / (double)_Context.size : 0;

            /// <summary>
            /// Refreshes every bound property and adds this transfer into stats. Example: a row in
            /// progress at 100 of 400 bytes plus a completed row of 200 bytes gives TotalTransfers
            /// 2, TotalActiveOrQueuedTransfers 1, TotalSize 600 and TotalDone 300.
            /// </summary>
            public void SendUpdateEvents(ref SCPController.SCPStatistics stats)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("LocalFile"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("RemoteFile"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Size"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("TransferRate"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Progress"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("CancelVisibility"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ProgressVisibility"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Images"));

                stats.TotalTransfers++;

                if (Status == TransferStatus.InProgress || Status == TransferStatus.Pending)
                    stats.TotalActiveOrQueuedTransfers++;
                stats.TotalSize += _Context.size;
                stats.TotalDone += _Context.transferred;

                // A cancelled row still counts in this pass and is removed only afterwards. This
                // is safe during the controller's loop because that loop walks a ToArray copy.
                if (_Context.status == TransferStatus.Cancelled)
                    this._Controller.ActiveTransfers.Remove(this);
            }

            /// <summary>
            /// Refreshes bindings alone; the totals gathered are thrown away.
            /// </summary>
            public void SendUpdateEvents()
            {
                SCPController.SCPStatistics stats = new SCPController.SCPStatistics();

                this.SendUpdateEvents(ref stats);
            }

            public Visibility CancelVisibility
            {
                get
                {
                    if (Status == TransferStatus.InProgress || Status == TransferStatus.Pending)
                        return Visibility.Visible;
                    else
                        return Visibility.Hidden;
                }
            }

            public Visibility ProgressVisibility
            {
                get
                {
                    if(Status == TransferStatus.InProgress)
                        return Visibility.Visible;
                    else
                        return Visibility.Hidden;
                }
            }

            public TransferStatus Status => _Context.status;

            TransferContext _Context;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// If the context's status is now Cancelled, the refresh that follows removes this row
            /// from the list.
            /// </summary>
            public void Cancel()
            {
                _Controller._Session.TransferManager.cancelOperation(_Context);
                SendUpdateEvents();
            }

            /// <summary>
            /// Acts only on rows in Error. The old context is marked Cancelled so the next update
            /// pass drops this row. The session then queues a fresh transfer with the same paths,
            /// which AddTransfer shows as a new row.
            /// </summary>
            internal void Retry()
            {
                if(_Context.status == TransferStatus.Error)
                {
                    _Controller._Session.TransferManager.cancelOperation(_Context);

                    this._Context.status = TransferStatus.Cancelled;
                    // Download and upload take their target directory from opposite sides. A
                    // download uses the local file's Windows directory; an upload uses the remote
                    // file's Unix directory.
                    if(_Context.isDownload)
                        _Controller._Session.DoDownloadFile(_Context.remoteName, System.IO.Path.GetDirectoryName(_Context.localName), _Context.openAfterTransfer);
                    else
                        _Controller._Session.DoUploadFile(_Context.localName, UnixPath.GetDirectoryName(_Context.remoteName));
                }
            }

            internal void OpenLocal()
            {
                if(_Context?.localName != null)
                    System.Diagnostics.Process.Start(_Context?.localName);
            }

            internal void OpenFolder()
            {
                if (_Context?.localName != null)
                    System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(_Context?.localName));
            }

            internal void CopyLocalPath()
            {
                // Any exception from the clipboard call is discarded, so a failed copy has no
                // visible effect.
                try
                {
                        System.Windows.Clipboard.SetText(_Context.localName);
                }catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// Totals filled in by one update pass. The struct is passed by ref so that each row adds
        /// into the same instance.
        /// </summary>
        public struct SCPStatistics
        {
            public long TotalSize;
            public long TotalDone;
            public int TotalTransfers;
            public int TotalActiveOrQueuedTransfers;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        bool _IsVisible;
        public bool IsVisible 
        { 
            get => _IsVisible;
            set
            {
                _IsVisible = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsVisible"));
            }
        }

        internal void Show()
        {
            IsVisible = true;
        }

        /// <summary>
        /// Adding a transfer always opens the panel, even if the user closed it earlier.
        /// </summary>
        public void AddTransfer(TransferContext ctx)
        {
            ActiveTransfers.Add(new TransferObject(this, ctx));
            Show();
        }

        public SCPStatistics SendUpdateEventsAndGetStatistics()
        {
            SCPStatistics statistics = new SCPStatistics();
            // Iterating a copy lets SendUpdateEvents remove cancelled rows from ActiveTransfers
            // without breaking the loop.
            foreach (TransferObject t in ActiveTransfers.ToArray())
                t.SendUpdateEvents(ref statistics);

            return statistics;
        }

        public void Close()
        {
            IsVisible = false;
        }

        /// <summary>
        /// Only Completed rows are removed; rows in Error stay so they can be retried.
        /// </summary>
        public void RemoveCompleted()
        {
            foreach (TransferObject t in ActiveTransfers.ToArray())
                if (t.Status == TransferStatus.Completed)
                    ActiveTransfers.Remove(t);
        }

        public bool IsPaused
        {
            get
            {
                // Reads false when there is no session or TransferManager yet. The setter has no
                // such check and needs a TransferManager to exist.
                return _Session?.TransferManager?.IsPaused() ?? false;
            }
            set
            {
                _Session.TransferManager.setPaused(value);
            }
        }
    }
}
