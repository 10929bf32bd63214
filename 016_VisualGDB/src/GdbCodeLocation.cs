using System;
using VisualGDBExtensibility;

/// <summary>
/// A source location in a GDB session, for the IDE's code contexts of frames that have no code
/// address of their own (DebugSessionWrapper.CreateAbstractCodeLocation).
/// </summary>
internal class GdbCodeLocation : IAbstractCodeLocation
{
	static readonly DebugLanguageInfo CppLanguage = new DebugLanguageInfo("C++", new Guid("3A12D0B7-C26C-11D0-B442-00A0244A1DD2"));

	readonly GdbSession2 m_Session;

	public GdbCodeLocation(GdbSession2 session, RawSourceLocation location)
	{
		m_Session = session;
		Location = location;
	}

	public RawSourceLocation Location { get; }

	public DebugLanguageInfo Language => CppLanguage;

	public string OptionalName => null;

	/// <summary>
	/// Both lines have code, and the code of both belongs to the same symbol.
	/// </summary>
	public bool IsSameFunction(IAbstractCodeLocation other)
	{
		ulong start, end, otherStart, otherEnd, function, otherFunction;
		if (other == null || !m_Session.TryGetLineAddress(Location.File.Path, Location.OneBasedLine, out start, out end) || !m_Session.TryGetLineAddress(other.Location.File.Path, other.Location.OneBasedLine, out otherStart, out otherEnd))
			return false;
		return m_Session.GetSymbolName(start, out function) != null && m_Session.GetSymbolName(otherStart, out otherFunction) != null && function == otherFunction;
	}
}
