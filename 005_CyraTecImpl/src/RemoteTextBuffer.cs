using System;
using System.Collections.Generic;
using System.Text;
using ClangEngine;

/// <summary>
/// A clang-format session in the C/C++ engine: it holds the text of a .clang-format
/// configuration and formats ranges of a file under it.
/// </summary>
public class RemoteTextBuffer : RemoteObjectWithLease
{
	readonly NativeEngine m_Engine;
	string m_Configuration;

	internal RemoteTextBuffer(NativeEngine engine)
	{
		m_Engine = engine;
	}

	public void SetText(string configuration)
	{
		m_Configuration = configuration;
	}
}
