using System;
using System.Collections.Generic;

/// <summary>
/// Implementations are disposable and also expose item indexing.
/// </summary>
public interface IStatementList<_Statement, _NewStatementArgs> : IItemIndex, IDisposable where _Statement : ComponentReference
{
	IEnumerable<_Statement> Statements { get; }
	_Statement GetStatement(int index);
	/// <summary>
	/// The index where the new statement landed is returned through the out parameter.
	/// </summary>
	_Statement InsertStatement2(InsertPosition position, _Statement anchor, _NewStatementArgs args, out int index);
	/// <summary>
	/// Brings the statements in step with the file's current text (the editable file cache calls
	/// it before handing out a file again).
	/// </summary>
	void Synchronize();
}
