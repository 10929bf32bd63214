using System;
using System.Collections.Generic;
using ZalmeZa.Tools;

/// <summary>
/// Routes log entries for each component through an optional backend that formats them, then
/// appends the returned lines to an optional shared file writer.
/// </summary>
public class EntryLogger
{
    public interface ILogBackend
    {
        /// <summary>
        /// Called from any thread. The returned lines are written to the file as they are, and a
        /// null result means nothing is written.
        /// </summary>
        IEnumerable<string> LogLineFromArbitraryThread(EntryType type, Component component, string text, System.DateTime time, System.TimeSpan? duration, System.Exception exception);
        System.IDisposable CreateParseTracker();
        void ResetRelativeTime();
    }

    /// <summary>
    /// Binds one component to its owning logger so callers can log without passing the component
    /// each time.
    /// </summary>
    private class ComponentLogger : ILogger
    {
        public bool IsActive { get { return owner.IsActive; } }
        private EntryLogger owner;
        private Component component;
        public ComponentLogger(Component component, EntryLogger owner)
        {
            this.component = component;
            this.owner = owner;
        }

        private class OperationTimer : IOperationScope, System.IDisposable
        {
            private ComponentLogger logger;
            private string operationName;
            private System.DateTime startTime;
            private System.IDisposable parseTracker;
            public OperationTimer(ComponentLogger logger, string operationName)
            {
                // The parse tracker is created before the start message is written, so the tracker
                // covers the whole timed span. It stays null when no backend is set.
                this.parseTracker = logger.owner.Backend?.CreateParseTracker();
                this.logger = logger;
                this.operationName = operationName;
                this.logger.Write(EntryType.TimeTracking, "Starting operation: " + operationName, null);
                // The start time is captured after the start message is written, so the time spent
                // writing that entry is left out of the measured duration.
                this.startTime = System.DateTime.Now;
            }

            public void Dispose()
            {
                // The duration is measured from the time captured in the constructor. Disposing
                // twice logs a second completion entry, but the tracker is disposed only once
                // because it is nulled.
                logger.Write(EntryType.TimeTracking, "Operation completed: " + this.operationName, System.DateTime.Now - this.startTime);
                this.parseTracker?.Dispose();
                this.parseTracker = null;
            }
        }

        public void Log(string text, Constants flags = Constants.Default)
        {
            try
            {
                // Resetting the relative time happens before the entry is written, so this entry
                // is already measured from the new origin.
                if ((flags & Constants.ResetRelativeTime) != 0) owner.Backend?.ResetRelativeTime();
                // When both flags are set, Constants.Error is checked first, so it wins over
                // Constants.Warning. Anything else falls back to Info.
                if ((flags & Constants.Error) != 0) owner.WriteEntry(EntryType.Error, this.component, text);
                else if ((flags & Constants.Warning) != 0) owner.WriteEntry(EntryType.Warning, this.component, text);
                else owner.WriteEntry(EntryType.Info, this.component, text);
            }
            catch { }
        }

        private void Write(EntryType type, string text, System.TimeSpan? duration = null)
        {
            try { owner.WriteEntry(type, this.component, text, null, duration); }
            catch { }
        }

        public void LogException(System.Exception exception, string text = null, ProbeOptions options = ProbeOptions.None)
        {
            // Cancellation is treated as normal control flow and is not logged. A null exception
            // is ignored.
            if (exception == null || exception is System.OperationCanceledException) return;
            // When text is null the message ends with a trailing space. This call is not wrapped
            // in a catch, unlike Log and Write.
            owner.WriteEntry(EntryType.Exception, this.component, exception.Message + " " + text, exception);
        }

        public IOperationScope BeginOperation(string name, int id = -1, ScopeOptions options = ScopeOptions.None)
        {
            // The id and options arguments are ignored. Each call starts its own timer, which the
            // caller must dispose.
            return new OperationTimer(this, name);
        }
    }

    [ComponentAttribute]
    public enum Component
    {
        Unknown = 0,
        ProjectLifetimeTracker = 1,
        CppFileServiceHook = 2,
        ProjectBackend = 3,
        CppEngine = 4,
        RemotingEngine = 5,
        CodeDatabase = 6,
        CppParser = 7,
        CodeCompletion = 8,
        FileOperations = 9,
        Preprocessor = 10,
        Formatting = 11,
        SmartTags = 12,
        CodeGeneration = 13,
        CodeMap = 14,
        External = 15,
        HeaderDiscovery = 16,
        CodeJumps = 17,
        CodeExplorer = 18,
        AI = 19,
        BackgroundScanner = 20,
        /// <summary>
        /// The IDE side of the C/C++ language service (016's CppLanguageServiceObject): its editor,
        /// token tagger and user interface.
        /// </summary>
        Editor = 21,
        TokenTagger = 22,
        UserInterface = 23
    }

    public enum EntryType { Exception = 0, Error = 1, Warning = 2, Info = 3, Lifecycle = 4, TimeTracking = 5 }

    private readonly System.IO.StreamWriter writer;
    private ILogBackend backend;

    /// <summary>
    /// Put in front of each line written to the log file, which the code sense may share with the
    /// rest of the program (the C/C++ service sets "[Clang IntelliSense] "); null for none.
    /// </summary>
    public string LinePrefix;

    public ILogBackend Backend
    {
        get { return backend; }
        set { backend = value; }
    }

    public void WriteEntry(EntryType type, Component component, string text, System.Exception exception = null, System.TimeSpan? duration = null)
    {
        // The timestamp is taken here at write time. Use WriteEntryAt to log a time recorded
        // earlier.
        System.Collections.Generic.IEnumerable<string> lines = this.Backend?.LogLineFromArbitraryThread(type, component, text, System.DateTime.Now, duration, exception);
        if (writer != null && lines != null)
            lock (writer)
            {
                try
                {
                    foreach (string line in lines)
                        writer.WriteLine(LinePrefix + line);
                }
                catch {}
            }
    }

    public void WriteEntryAt(EntryType type, Component component, string text, System.DateTime time)
    {
        System.Collections.Generic.IEnumerable<string> lines = this.Backend?.LogLineFromArbitraryThread(type, component, text, time, null, null);
        if (writer != null && lines != null)
           lock (writer)
           {
               try
               {
                   foreach (string line in lines)
                      writer.WriteLine(LinePrefix + line);
               } catch {}
               
           }
    }

    bool enabled = true;
    public bool Enabled { get { return enabled; } set { enabled = value; } }
    public EntryLogger(System.IO.StreamWriter writer)
    {
        this.writer = writer;
    }

    /// <summary>
    /// This is true when a file writer exists or logging is disabled, so Enabled = false also
    /// counts as active.
    /// </summary>
    public bool IsActive { get { return writer != null || !Enabled; } }

    public ILogger CreateScope(Component component)
    {
        return new ComponentLogger(component, this);
    }

    public void LogDiagnostic(EngineMessage.Diagnostic diagnostic)
    {
        EntryType type = EntryType.Info;
        // Severity 0 maps to Error, 1 maps to Warning, and every other value stays Info. The
        // diagnostic keeps its own timestamp.
        switch (diagnostic.Severity)
        {
            case 0: type = EntryType.Error; break;
            case 1: type = EntryType.Warning; break;
        }
        WriteEntryAt(type, Component.CodeDatabase, diagnostic.Text, diagnostic.Timestamp);
    }
}
