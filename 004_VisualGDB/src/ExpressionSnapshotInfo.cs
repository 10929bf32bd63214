/*
 * Holds one recorded expression snapshot (a trace event number, a type string, an expression id
 * and the expression object) and gives it value semantics. Both operators, Equals(object) and
 * GetHashCode use the same four fields in the same order, and each equality path ends in the typed
 * Equals, so two snapshots are equal only when every field matches. Deconstruct yields the fields
 * in constructor order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Interfaces;
using ZalmeZa.Tools;

public struct ExpressionSnapshotInfo : IEquatable<ExpressionSnapshotInfo>
{
	public int TraceEventNumber { get; set; }
	public string Type { get; set; }
	public int ExpressionId { get; set; }
	public IDebuggerDataExpression Expression { get; set; }

	public ExpressionSnapshotInfo(int number, string type, int exprID, IDebuggerDataExpression expr)
	{
		TraceEventNumber = number;
		Type = type;
		ExpressionId = exprID;
		Expression = expr;
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("ExpressionSnapshotInfo");
		sb.Append(" { ");
		// memberCollector always returns true, so a space always precedes the closing brace,
		// giving text such as "ExpressionSnapshotInfo { TraceEventNumber = 3, Type = ...,
		// ExpressionID = ..., Expression = ... }".
		if (memberCollector(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	private bool memberCollector(StringBuilder builder)
	{
		builder.Append("TraceEventNumber = ");
		builder.Append(TraceEventNumber.ToString());
		builder.Append(", Type = ");
		builder.Append(Type);
		builder.Append(", ExpressionID = ");
		builder.Append(ExpressionId.ToString());
		builder.Append(", Expression = ");
		builder.Append(Expression.ToString());
		return true;
	}

	public static bool operator !=(ExpressionSnapshotInfo left, ExpressionSnapshotInfo right)
	{
		return !(left == right);
	}

	public static bool operator ==(ExpressionSnapshotInfo left, ExpressionSnapshotInfo right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Folds the four field hashes in the order Equals compares them, multiplying the running
		// value by the same constant before each add; a null Type or Expression contributes the
		// default comparer's hash for null.
		return (((((EqualityComparer<int>.Default.GetHashCode(TraceEventNumber) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Type)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(ExpressionId)) * -1521134295) + EqualityComparer<IDebuggerDataExpression>.Default.GetHashCode(Expression);
	}

	public override bool Equals(object obj)
	{
		return obj is ExpressionSnapshotInfo && Equals((ExpressionSnapshotInfo)obj);
	}

	public bool Equals(ExpressionSnapshotInfo other)
	{
		// Expression is compared through the interface's default comparer, so the implementing
		// object's own Equals decides.
		return EqualityComparer<int>.Default.Equals(this.TraceEventNumber, other.TraceEventNumber) && EqualityComparer<string>.Default.Equals(this.Type, other.Type) && EqualityComparer<int>.Default.Equals(this.ExpressionId, other.ExpressionId) && EqualityComparer<IDebuggerDataExpression>.Default.Equals(this.Expression, other.Expression);
	}

	public void Deconstruct(out int number, out string type, out int eid, out IDebuggerDataExpression expr)
	{
		number = TraceEventNumber;
		type = Type;
		eid = ExpressionId;
		expr = Expression;
	}
}
