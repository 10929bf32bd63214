using BSPEngine;
using Microsoft.Win32;
using Dravidor;
using ZalmeZa.GUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace ZalmeZa.Tools
{
	/// <summary>
	/// Values are implicit, so adding a member anywhere but the end shifts every later value.
	/// </summary>
	[MeldeTia.Settings.IconEnum("Symbols/Common", 16)]
	public enum GeneralizedSymbolType
	{
		None, Template, Field, LocalVariable, FunctionArgument, Method, Type, Typedef, Constant, Namespace, Include, PreprocessorMacro,
		CodeBlock,Comment, Brace, Module, TextFile, Reference, Event, Unknown,
	}

	/// <summary>
	/// Unlike the enums around it, this one carries no IconEnum attribute.
	/// </summary>
	public enum CommonVectorGlyph
	{
		None, Edit, Glasses, Robot, Lightning, Steps, Checkmark, Error, User, Gear, CommandWindow, Find,
	}

	/// <summary>
	/// Member order sets the values; append new icons after Stack.
	/// </summary>
	[MeldeTia.Settings.IconEnum("Debug/Artifacts", 16)]
	public enum DebugArtifactIcon
	{
		None, Thread, Timer, Edit, Graph, Queue, Flag, Heap, Block, EmptyBlock, Stack,
	}

	
}
