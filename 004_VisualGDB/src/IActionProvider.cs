using System.Collections.Generic;

/// <summary>
/// A code action offered at a location of a document: the menu entries it offers there. A silent
/// provider is not announced in the editor until asked for.
/// </summary>
public interface IActionProvider
{
	bool IsSilent { get; }

	IEnumerable<ICodeAction> Actions { get; }
}
