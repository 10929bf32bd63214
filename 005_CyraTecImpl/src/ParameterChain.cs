/*
 * Links template items into a doubly linked chain, optionally ending in a "(global scope)" node
 * for a file. For each node it computes split positions from a parsed source file. GetSplitPoints
 * parses the item's file, or the session's file when the item has none, and collects the member
 * ids of the item's scope. It then lists start and end offsets of those members' functions,
 * limited to the enclosing function when one is found, and to offsets before the given one when
 * the file is the session's own. The result is cached in the node.
 */
using System;
using System.Collections.Generic;

internal class ParameterChain
{
	public struct SplitPosition
	{
		public int Offset;
		public bool IsStart;
	}

	/// <summary>
	/// Cached split positions; null until GetSplitPoints first completes.
	/// </summary>
	private List<SplitPosition> _Positions;
	public ParameterChain next;
	public ParameterChain previous;
	public readonly TemplateCatalog.TemplateItem parameter;
	/// <summary>
	/// Stays at this sentinel unless a function enclosing the item is found.
	/// </summary>
	private RdbInfoBlock.RdbFunctions.RdbFunctionEntry _Function = new RdbInfoBlock.RdbFunctions.RdbFunctionEntry(uint.MaxValue, 0, 0);

	public ParameterChain(TemplateCatalog.TemplateItem parameter)
	{
		this.parameter = parameter;
	}

	public ParameterChain(string filePath)
	{
		// f is left unset, which GetSplitPoints takes as the file's top-level scope.
		parameter.b = "(global scope)";
		parameter.e = filePath;
	}

	public KeyValuePair<List<SplitPosition>, RdbInfoBlock.RdbFunctions.RdbFunctionEntry> GetSplitPoints(CppFileSession session, int offset)
	{
		// Once cached, the session and offset of later calls are ignored.
		if (_Positions != null)
			return new KeyValuePair<List<SplitPosition>, RdbInfoBlock.RdbFunctions.RdbFunctionEntry>(_Positions, _Function);

		string path = parameter.e;
		if (string.IsNullOrEmpty(path))
			path = session.FilePath;

		CodeSenseBackend.SourceText text = session.Engine.LoadSourceText(path);
		hx1 flags = (hx1)518;
		using (SearchSession search = session.Engine.ParseSourceFile(session.MasterUnit, path, flags, text))
		{
			ClangSourceAnalyzer analyzer = search != null ? search.Context : null;
			// A parse result lacking any of the needed RDB tables is reported as a failure.
			if (analyzer == null || analyzer.RdbInfo == null || analyzer.RdbInfo.r == null || analyzer.RdbInfo.m == null || analyzer.RdbInfo.i == null)
				throw new Exception("Failed to parse " + session.FilePath);

			// Acts as a set of member ids of the scope; only the keys matter.
			Dictionary<uint, bool> members = new Dictionary<uint, bool>();
			RdbInfoBlock.h.c scope;
			if (parameter.f == null)
				scope = analyzer.RdbInfo.r.f;
			else
			{
				// Linear search for the type entry whose a equals the item's f; uint.MaxValue
				// marks not found.
				uint typeId = uint.MaxValue;
				foreach (KeyValuePair<uint, RdbInfoBlock.RdbTypeInfo> entry in analyzer.RdbInfo.i)
				{
					if (entry.Value.a == parameter.f)
					{
						typeId = entry.Key;
						break;
					}
				}
				if (typeId == uint.MaxValue)
					throw new Exception("Failed to locate '" + parameter.f + "' in " + session.FilePath);
				analyzer.RdbInfo.r.b.TryGetValue(typeId, out scope);
			}

			if (scope.b != null)
			{
				foreach (RdbInfoBlock.h.c.d member in scope.b)
					members[member.a] = true;
			}

			if (parameter.f != null)
			{
				foreach (RdbInfoBlock.RdbFunctions.RdbFunctionEntry function in analyzer.RdbInfo.m.b)
				{
					// The first function of the scope whose a..c range contains parameter.c
					// becomes _Function.
					if (function.f == scope.c && function.a <= parameter.c && function.c >= parameter.c)
					{
						_Function = function;
						break;
					}
				}
			}

			_Positions = new List<SplitPosition>();
			bool sameFile = SourceFileUtils.k2(parameter.e, session.FilePath);
			int lastEnd = 0;
			foreach (RdbInfoBlock.RdbFunctions.RdbFunctionEntry function in analyzer.RdbInfo.m.b)
			{
				// Functions are taken in table order, and a member function is used only if it
				// starts at or after the end of the previous one used, which skips nested ranges.
				if (members.ContainsKey(function.f) && function.a >= lastEnd)
				{
					lastEnd = function.c;
					// For a scoped item, only functions starting at or after parameter.c and, when
					// _Function was found, lying inside it are recorded.
					if (parameter.f == null || function.a >= parameter.c && (_Function.f == uint.MaxValue || function.a >= _Function.a && function.c <= _Function.c))
					{
						// The first recorded function adds its start, and each adds its end. In
						// the same file, positions at or after offset are dropped. With functions
						// [10,50] and [60,90] and offset 70, this yields start 10 and end 50.
						if (_Positions.Count == 0)
						{
							if (!sameFile || function.a < offset)
								_Positions.Add(new SplitPosition { Offset = function.a, IsStart = true });
						}
						if (!sameFile || function.c < offset)
							_Positions.Add(new SplitPosition { Offset = function.c, IsStart = false });
					}
				}
			}

			// Fallback when nothing was recorded: the global scope gets one end at int.MaxValue,
			// and a type scope gets the end of every function whose f equals scope.c, flagged as
			// starts.
			if (_Positions.Count == 0)
			{
				if (parameter.f == null)
					_Positions.Add(new SplitPosition { Offset = int.MaxValue, IsStart = false });
				else
				{
					foreach (RdbInfoBlock.RdbFunctions.RdbFunctionEntry function in analyzer.RdbInfo.m.b)
					{
						if (function.f == scope.c)
							_Positions.Add(new SplitPosition { Offset = function.c, IsStart = true });
					}
				}
			}

			return new KeyValuePair<List<SplitPosition>, RdbInfoBlock.RdbFunctions.RdbFunctionEntry>(_Positions, _Function);
		}
	}

	/// <summary>
	/// Returns the head of the chain, or null when parameters is empty and no global node is
	/// wanted; the global node, when wanted, is last.
	/// </summary>
	public static ParameterChain Chain(TemplateCatalog.TemplateItem[] parameters, bool includeGlobalScope, string filePath)
	{
		ParameterChain last = null;
		ParameterChain first = null;
		foreach (TemplateCatalog.TemplateItem item in parameters)
		{
			ParameterChain node = new ParameterChain(item);
			if (first == null)
				first = node;
			node.previous = last;
			if (last != null)
				last.next = node;
			last = node;
		}

		if (includeGlobalScope)
		{
			ParameterChain node = new ParameterChain(filePath);
			if (first == null)
				first = node;
			node.previous = last;
			if (last != null)
				last.next = node;
			last = node;
		}

		return first;
	}
}
