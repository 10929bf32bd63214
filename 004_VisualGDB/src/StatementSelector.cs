/*
 * Chooses the statements a rewrite acts on, taking them from a statement list that the supplied
 * factory builds for a file path. Each of the four nested selectors finds that file in a different
 * way: through a named entry in the logger's backtrace, by expanding a path template with the
 * logger's variables, or by scanning the logger's primary dependencies. NamedStatementSelector and
 * FilteredPathSelector share LocateEntry to find the backtrace entry, and every selector reports
 * an empty sequence rather than null when nothing matches.
 */
using MeldeTia.Tools;
using ZalmeZa.CodeModel;
using Dravidor.PropertyEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class StatementSelector
{
    public abstract IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, bool throwIfMissing) where _Statement : ComponentReference;

    /// <summary>
    /// With no names, the logger's own statement is used only if it is primary; otherwise the
    /// method throws or returns a default entry. With names, it takes the first backtrace entry
    /// whose StatementName matches any of them, ignoring case. Callers treat a null RawFilePath as
    /// not found, and throwIfMissing turns that case into an exception here.
    /// </summary>
    private TargetBacktraceEntry LocateEntry(IRewriteLogger logger, string[] statementNames, bool throwIfMissing)
    {
        if (statementNames == null)
        {
            if (logger.Statement.IsPrimary)
                return logger.Statement.Backtrace;
            if (throwIfMissing)
                throw new Exception("Multiple targets defined at " + logger.Statement.Backtrace.StatementName);
            return default(TargetBacktraceEntry);
        }

        TargetBacktraceEntry[] backtrace = logger.Backtrace;
        TargetBacktraceEntry entry;
        if (backtrace == null)
            entry = default(TargetBacktraceEntry);
        else
            entry = backtrace.FirstOrDefault(e => e.StatementName != null && statementNames.Contains(e.StatementName, StringComparer.InvariantCultureIgnoreCase));

        if (entry.RawFilePath == null && throwIfMissing)
            throw new Exception(string.Format("{0} does not have '{1}' in the backtrace", logger, string.Join("", statementNames)));
        return entry;
    }

    public class NamedStatementSelector : StatementSelector
    {
        public readonly string[] StatementNames;

        public NamedStatementSelector(string[] statementNames)
        {
            // Names are required, so LocateEntry's nameless branch is never reached through this
            // selector.
            StatementNames = statementNames ?? throw new ArgumentNullException(nameof(statementNames));
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, bool throwIfMissing)
        {
            TargetBacktraceEntry entry = LocateEntry(logger, StatementNames, throwIfMissing);
            if (entry.RawFilePath == null)
                return new _Statement[0];

            var statements = factory.CreateStatement(entry.RawFilePath);
            // Once an entry is found, a missing list or a missing statement at its zero-based line
            // throws, even when throwIfMissing is false.
            _Statement statement = statements == null ? default(_Statement) : statements.GetStatement(entry.ZeroBasedLineNumber);
            if (statement == null)
                throw new StatementNotFoundException(entry.RawFilePath);
            return new[] { statement };
        }
    }

    public class PathStatementSelector : StatementSelector
    {
        public readonly string PathTemplate;

        public PathStatementSelector(string pathTemplate)
        {
            PathTemplate = pathTemplate;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, bool throwIfMissing)
        {
            // Without variables the template cannot be expanded, so nothing is selected.
            if (logger.Variables == null)
                return new _Statement[0];

            string path = VariableExpander.Expand(PathTemplate, VariableExpander.BraceSyntax, logger.Variables, null, null);
            // Any exception while building the list becomes an empty result; throwIfMissing is not
            // consulted.
            try
            {
                IStatementList<_Statement, _NewStatementArgs> list = factory.CreateStatement(path);
                // Only statements whose MappedTo is null are kept.
                IEnumerable<_Statement> result = list?.Statements.Where(s => s.MappedTo == null);
                return result ?? new _Statement[0];
            }
            catch
            {
                return new _Statement[0];
            }
        }
    }

    public class FilteredPathSelector : StatementSelector
    {
        public readonly string[] StatementNames;

        /// <summary>
        /// Null names are allowed here, and LocateEntry then falls back to the logger's primary
        /// statement.
        /// </summary>
        public FilteredPathSelector(string[] statementNames)
        {
            StatementNames = statementNames;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, bool throwIfMissing)
        {
            TargetBacktraceEntry entry = LocateEntry(logger, StatementNames, throwIfMissing);
            if (entry.RawFilePath == null)
                return new _Statement[0];

            // Returns every statement of the entry's file whose MappedTo is null, not just the one
            // at the entry's line.
            return factory.CreateStatement(entry.RawFilePath)?.Statements.Where(s => s.MappedTo == null) ?? new _Statement[0];
        }
    }

    public class AllMatchingSelector : StatementSelector
    {
        public readonly string[] StatementNames;

        public AllMatchingSelector(string[] statementNames)
        {
            StatementNames = statementNames;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(IRewriteLogger logger, IStatementFactory<_Statement, _NewStatementArgs> factory, bool throwIfMissing)
        {
            List<_Statement> result = new List<_Statement>();
            // Unlike the backtrace-based selectors, this one collects one statement per matching
            // primary dependency, so several files can contribute. StatementNames must be non-null
            // for the Contains test.
            foreach (var target in logger.Dependencies.EnsureNotNull())
            {
                if (target.IsPrimary && target.Backtrace.StatementName != null && StatementNames.Contains(target.Backtrace.StatementName, StringComparer.InvariantCultureIgnoreCase))
                {
                    IStatementList<_Statement, _NewStatementArgs> list = factory.CreateStatement(target.Backtrace.RawFilePath);
                    // Targets whose file gives no list, or no statement at the recorded line, are
                    // skipped silently whatever throwIfMissing says.
                    if (list != null)
                    {
                        _Statement statement = list.GetStatement(target.Backtrace.ZeroBasedLineNumber);
                        if (statement != null)
                            result.Add(statement);
                    }
                }
            }
            return result;
        }
    }
}
