using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dravidor.PropertyEngine
{
    public struct TargetBacktraceEntry
    {
        public string RawFilePath;
        public int LineNumber;
        public string StatementName;

        public int ZeroBasedLineNumber => Math.Max(0, LineNumber - 1);
        public override string ToString()
        {
            return $"{RawFilePath}:{LineNumber}";
        }

        public StatementReference ToStatementReference()
        {
            return new StatementReference() { Backtrace = this };
        }
    }
}
