using System.Collections.Generic;
using System.Linq;

public abstract partial class GdbSession : GdbDebugger
{
    /// <summary>
    /// Tracks how the user changed GDB's handling of signals (stop, print, pass), so that the
    /// changes can be shown, saved in the preferences and sent to GDB. Null when the settings
    /// disable signals.
    /// </summary>
    public SignalTracker SignalController { get; }

    /// <summary>
    /// The user's changes to GDB's signal handling, each kept as its difference from GDB's own
    /// defaults (the fields that are null are left as GDB has them).
    /// </summary>
    public class SignalTracker
    {
        readonly GdbSession _Session;
        SignalInfo[] _Defaults;
        readonly List<SignalInfo> _Changes = new List<SignalInfo>();
        readonly HashSet<string> _Pending = new HashSet<string>();

        internal SignalTracker(GdbSession session)
        {
            _Session = session;
        }

        /// <summary>
        /// The signals GDB knows with the handling it has now.
        /// </summary>
        public SignalInfo[] GetSignalList()
        {
            SignalInfo[] signals = _Session.GetSignalInfos();
            lock (_Changes)
            {
                if (_Defaults == null && signals.Length > 0 && _Changes.Count == 0)
                    _Defaults = signals;
            }
            return signals;
        }

        /// <summary>
        /// Records the handling given for each signal. With <paramref name="apply"/> the handling,
        /// and any change recorded earlier without it, is sent to GDB now; otherwise it waits for
        /// the next call that applies.
        /// </summary>
        public void RegisterSignalNames(IEnumerable<SignalInfo> signals, bool apply)
        {
            if (_Defaults == null)
                GetSignalList();

            List<SignalInfo> toApply = new List<SignalInfo>();
            lock (_Changes)
            {
                foreach (SignalInfo signal in signals)
                {
                    if (string.IsNullOrEmpty(signal.Name))
                        continue;

                    int index = _Changes.FindIndex(c => c.Name == signal.Name);
                    // A change recorded before is updated field by field, so that fields the new
                    // record leaves unset keep their earlier value.
                    SignalInfo requested = index == -1 ? signal : _Changes[index];
                    if (index != -1)
                        requested.MergeWith(signal, true);

                    SignalInfo change = GetDefault(signal.Name);
                    bool differs = change.MergeWith(requested, false);
                    if (index != -1)
                        _Changes.RemoveAt(index);
                    if (differs)
                        _Changes.Add(change);

                    _Pending.Add(signal.Name);
                }

                if (apply)
                {
                    foreach (string name in _Pending)
                    {
                        SignalInfo change = _Changes.FirstOrDefault(c => c.Name == name);
                        // Only the changed fields are sent, since GDB ties them together ("stop"
                        // implies "print", "noprint" implies "nostop"); a signal set back to its
                        // defaults gets them sent again.
                        toApply.Add(change.Name != null ? change : GetDefault(name));
                    }
                    _Pending.Clear();
                }
            }

            foreach (SignalInfo signal in toApply)
                _Session.SetSignalHandling(signal.Name, signal.Stop, signal.Print, signal.Pass);
        }

        /// <summary>
        /// The changes from GDB's defaults, for the preferences; with
        /// <paramref name="includePending"/> also those not yet sent to GDB.
        /// </summary>
        public SignalInfo[] GetAppliedList(bool includePending)
        {
            lock (_Changes)
                return _Changes.Where(c => includePending || !_Pending.Contains(c.Name)).ToArray();
        }

        SignalInfo GetDefault(string name)
        {
            foreach (SignalInfo signal in _Defaults ?? new SignalInfo[0])
                if (signal.Name == name)
                    return signal;
            return new SignalInfo { Name = name };
        }
    }
}
