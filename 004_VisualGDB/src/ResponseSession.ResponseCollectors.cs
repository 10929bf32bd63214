/*
 * Collects the lines that answer issued commands and signals a wait handle when the answers are
 * complete. Lines are sorted by their first character: '^' is a result line, '~' is console output
 * and '@' is target output. A single-command collector fills one result; an indexed collector
 * fills one result per numeric token in a consecutive range. Waiters block on CompletionEvent and
 * then take the results, after which the collector ignores further lines.
 */
using System;
using System.Threading;

public partial class ResponseSession : ILineListener, IDisposable
{
    private abstract class CollectorBase : CommandState
    {
        /// <summary>
        /// Keeps the caller's state in the inherited Context, so a restarted collector can carry
        /// new state.
        /// </summary>
        public object State
        {
            get { return Context; }
            set { Context = value; }
        }

        public abstract EventWaitHandle CompletionEvent { get; }
        public abstract string[] OutputLines { get; }
        public abstract void ReportProgress(string text);
        /// <summary>
        /// Releases whoever waits for the command, with or without its result.
        /// </summary>
        public abstract void Signal();

        public override string[] Lines => OutputLines;
        public override EventWaitHandle Completion => CompletionEvent;

        /// <summary>
        /// Cancelling only releases waiters; whatever has been collected so far remains.
        /// </summary>
        public override void Cancel()
        {
            Signal();
        }

        public override void Fail(string message)
        {
            // The failure message is reported before waiters are released, so it is visible by the
            // time they wake.
            ReportProgress(message);
            Signal();
        }
    }

    private partial class SingleResponseCollector : CollectorBase
    {
        private ManualResetEvent _resultReady;
        private CommandResult _result;
        private bool _keepPlainLines;
        private CommandChannel _channel;

        /// <summary>
        /// Lets a single collector be reused for the next command: it re-arms the event, discards
        /// the old result and replaces the state and the plain-line flag.
        /// </summary>
        public void Restart(object state, bool keepPlainLines)
        {
            _resultReady.Reset();
            _result = new CommandResult();
            base.State = state;
            _keepPlainLines = keepPlainLines;
        }

        public SingleResponseCollector(object state, bool keepPlainLines, CommandChannel channel)
        {
            _resultReady = new ManualResetEvent(false);
            _result = new CommandResult();
            base.State = state;
            _keepPlainLines = keepPlainLines;
            _channel = channel;
        }

        public override void ProcessLine(string line, ref string rest)
        {
            // Empty lines are skipped, as is every line after TakeResult has cleared the result.
            if (line.Length < 1 || _result == null)
                return;

            // The result line completes the command and wakes the waiter; any later lines are
            // still appended to the same result until it is taken.
            if (line[0] == '^')
            {
                _result.ResultLine = line;
                _resultReady.Set();
                return;
            }
            if (line[0] == '~')
            {
                // The prefix character is stripped and the remaining escaped text is decoded
                // before it is stored.
                _result.ConsoleOutput.Add(KeyValueSplitter.Unescape(line.Substring(1)));
                return;
            }
            if (line[0] == '@')
            {
                _result.TargetLines.Add(KeyValueSplitter.Unescape(line.Substring(1)));
                return;
            }
            // Lines with no known prefix are kept as console output only when the collector was
            // created or restarted with keepPlainLines.
            if (_keepPlainLines)
                _result.ConsoleOutput.Add(line);
        }

        public override EventWaitHandle CompletionEvent => _resultReady;

        public CommandResult TakeResult()
        {
            // Hands over ownership of the result; after this call OutputLines returns null and
            // further lines are ignored.
            CommandResult result = _result;
            _result = null;
            return result;
        }

        public override string[] OutputLines => _result?.ConsoleOutput?.ToArray();

        public override void Finish()
        {
            _channel.OnCommandFinished();
        }

        public override void ReportProgress(string text)
        {
            _channel.ReportProgress(text);
        }

        public override void Signal()
        {
            _resultReady.Set();
        }
    }

    private partial class IndexedResponseCollector : CollectorBase
    {
        private ManualResetEvent _resultsReady;
        private CommandResult[] _results;
        private ulong _firstToken;
        private uint _count;
        private ulong _lastToken;
        private uint _completedCount;

        public IndexedResponseCollector(ulong firstToken, uint count)
        {
            _resultsReady = new ManualResetEvent(false);
            // Preallocates one result for each token so that lines can be stored by index as they
            // arrive.
            _results = new CommandResult[count];
            for (int i = 0; i < _results.Length; i++)
                _results[i] = new CommandResult();
            _firstToken = firstToken;
            _count = count;
            // Exclusive upper bound, e.g. firstToken 40 and count 3 accept tokens 40, 41 and 42.
            _lastToken = firstToken + count;
        }

        public override void ProcessLine(string line, ref string rest)
        {
            string token = "";
            // Splits the leading decimal token from the record, e.g. "41^done" gives token "41"
            // and rest "^done".
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] < '0' || line[i] > '9')
                {
                    token = line.Substring(0, i);
                    rest = line.Substring(i);
                    break;
                }
            }

            if (rest.Length < 1)
                return;

            ulong id;
            if (!ulong.TryParse(token, out id))
                return;
            // Lines whose token falls outside this batch belong to other commands and are ignored.
            if (id < _firstToken || id >= _lastToken)
                return;

            uint index = (uint)(id - _firstToken);
            if (rest[0] == '^')
            {
                bool allDone = false;
                // A token is counted once, on its first result line, so a repeated result line
                // cannot complete the batch early.
                if (_results[index].ResultLine == null)
                    allDone = ++_completedCount == _count;

                _results[index].ResultLine = rest;
                if (allDone)
                {
                    // The event fires only once every token in the batch has a result line.
                    _resultsReady.Set();
                    return;
                }
            }
            else if (rest[0] == '~')
                _results[index].ConsoleOutput.Add(KeyValueSplitter.Unescape(rest.Substring(1)));
        }

        public CommandResult[] TakeResults()
        {
            CommandResult[] results = _results;
            _results = null;
            return results;
        }

        public override EventWaitHandle CompletionEvent => _resultsReady;

        public override string[] OutputLines => null;

        public override void Finish()
        {
            // Finishing releases waiters even if some tokens never got a result.
            _resultsReady.Set();
        }

        public override void ReportProgress(string text)
        {
        }

        public override void Signal()
        {
            _resultsReady.Set();
        }
    }
}
