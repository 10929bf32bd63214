/*
 * Creates a session for a project, then file sessions for its documents; it also carries an
 * outline parser, options, a version and a path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface IProjectSession : ISessionBase, IDisposable
{
	IProjectSession2 CreateSession(IProjectRef project, ISessionConfig config);
	/// <summary>
	/// Takes the project session that CreateSession returned.
	/// </summary>
	IFileSession Evaluate(IDocumentHandle2 document, IProjectSession2 session);
	ISemanticOutlineParser OutlineParser { get; }
	IDecodable Options { get; }
	Type ValueType { get; }
	string Version { get; }
	string Path { get; }
}
