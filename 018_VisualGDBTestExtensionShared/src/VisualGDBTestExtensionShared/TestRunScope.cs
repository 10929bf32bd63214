using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using System;
using System.Diagnostics;

namespace VisualGDBTestExtensionShared
{
    /// <summary>
    /// For the duration of a test run in the test host, loads the program's own assemblies from its
    /// directory and passes the errors and warnings of its diagnostic log to the test window.
    /// </summary>
    class TestRunScope : IDisposable
    {
        readonly AssemblyResolver _Resolver = new AssemblyResolver();
        readonly ForwardingListener _Listener;

        public TestRunScope(IMessageLogger logger)
        {
            _Listener = new ForwardingListener(logger);
            Trace.Listeners.Add(_Listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_Listener);
            _Resolver.Dispose();
        }

        class ForwardingListener : TraceListener
        {
            readonly IMessageLogger _Logger;

            public ForwardingListener(IMessageLogger logger)
            {
                _Logger = logger;
            }

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                // Lines of the diagnostic log read "[time] error: ..." or "[time] warning: ...";
                // the other lines stay in the log.
                if (message == null)
                    return;
                if (message.Contains("] error: "))
                    _Logger.SendMessage(TestMessageLevel.Error, message);
                else if (message.Contains("] warning: "))
                    _Logger.SendMessage(TestMessageLevel.Warning, message);
            }
        }
    }
}
