using System;
using System.Linq;
using Dravidor.PropertyEngine;

/// <summary>
/// Where a statement rule puts a new statement when a value is added to a target that has none
/// ('insert: before|after NAME|NAME2', or 'insert: error MESSAGE').
/// </summary>
public abstract class InsertionPolicy
{
	public abstract CMakeStatement Insert(IStatementFactory<CMakeStatement, BuildRequest> factory, IRewriteLogger logger, BuildRequest request);

	/// <summary>
	/// The rule cannot make statements; adding a value fails with the rule's message.
	/// </summary>
	public class UnsupportedInsertion : InsertionPolicy
	{
		public readonly string Message;

		public UnsupportedInsertion(string message)
		{
			Message = message;
		}

		public override CMakeStatement Insert(IStatementFactory<CMakeStatement, BuildRequest> factory, IRewriteLogger logger, BuildRequest request)
		{
			throw new Exception(Message);
		}
	}

	/// <summary>
	/// The new statement goes before or after the statement of the target's backtrace with one of
	/// the names (the target's own defining statement when no names are given).
	/// </summary>
	public class RelativeInsertion : InsertionPolicy
	{
		public readonly string[] StatementNames;
		public readonly InsertPosition Position;

		public RelativeInsertion(string[] statementNames, InsertPosition position)
		{
			StatementNames = statementNames;
			Position = position;
		}

		public override CMakeStatement Insert(IStatementFactory<CMakeStatement, BuildRequest> factory, IRewriteLogger logger, BuildRequest request)
		{
			TargetBacktraceEntry entry;
			if (StatementNames == null)
				entry = logger.Statement.IsPrimary ? logger.Statement.Backtrace : default(TargetBacktraceEntry);
			else
				entry = logger.Backtrace?.FirstOrDefault(e => e.StatementName != null && StatementNames.Contains(e.StatementName, StringComparer.InvariantCultureIgnoreCase)) ?? default(TargetBacktraceEntry);

			if (entry.RawFilePath == null)
				throw new Exception(string.Format("Cannot find where to add a {0} statement for {1}", request.Name, logger.Name));

			var file = factory.CreateStatement(entry.RawFilePath);
			CMakeStatement anchor = file.GetStatement(entry.ZeroBasedLineNumber) ?? throw new StatementNotFoundException(entry.RawFilePath);
			return file.InsertStatement2(Position, anchor, request, out int unused);
		}
	}
}
