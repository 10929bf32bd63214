using System;

/// <summary>
/// The symbol that a search result refers to.
/// </summary>
public interface IResultDetails
{
	Enum Icon { get; }
	string GetName(NameFormat format);
}
