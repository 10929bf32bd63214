/*
 * Read-only shape of a code map entry: id, size, root, children and expansion.
 */
using System;

public interface ICodeMapBackend
{
	Guid Id { get; }

	int Height { get; }
	int Width { get; }
	CodeMapNode Root { get; }
	CodeMapEntry[] Children { get; }
	bool IsExpanded { get; }

	event Action<string> NameChanged;
}
