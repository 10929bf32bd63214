/*
 * Queries the debugger's MI interface for a frame's variables, expression values, the program
 * counter, variable types and child values. ListFrameVariables first sends deletes for variables
 * marked for removal, then reads the frame's names and turns each into a variable object, placing
 * one built from cached state first for the top frame. Expression text is escaped unless native
 * string formatting is enabled. Types are cached on each variable after the first successful
 * query.
 */
using System;
using System.Collections.Generic;
using Dravidor;
using System.Threading;
using MeldeTia.Tools;
using System.Web;
using System.Text.RegularExpressions;

public partial class GdbSession : GdbDebugger
{
	public List<VariableObject> ListFrameVariables(int thread, int frame)
	{
		DeleteMarkedVariables();

		// The chosen word sets both the command suffix and the result list read below.
		string kind = settings.Features.ListLocalsSupported ? "variables" : "locals";

		var res = ProcessCommand("-stack-list-" + kind + " 0", thread, frame, false, false);
		if (res == null)
			return null;

		var locals = res.Result.GetList(kind);

		VariableObject topFrame = null;

		// Only frame 0 of the thread held in m_CacheThread gets this extra leading entry.
		if (frame == 0 && m_CacheThread.Value != null && m_CacheThread.Thread == thread)
			topFrame = CreateFromState();

		List<VariableObject> vars = new List<VariableObject>();
		if (topFrame != null)
			vars.Add(topFrame);

		foreach (object l in locals.EnsureNotNull())
		{
			string name = null;

			// Entries are either bare name results or tuples with a name field; entries of any
			// other shape, or without a name, are skipped.
			var named = l as MiOutput.MiNamedResult;
			if (named != null)
			{
				if (named.Name == "name")
					name = named.Value.AsString();
			}
			else
			{
				var tuple = l as MiOutput.MiTuple;
				if (tuple != null)
					name = tuple.TryGetString("name");
			}

			if (name == null)
				continue;

			string disp;
			
			// Names for which CreateVariable returns null are left out of the result.
			var bp = CreateVariable(name, thread, frame, out disp, null);
			if(bp != null)
				vars.Add(bp);
		}

		return vars;
	}


	public string EvaluateExpression(string s, int thread, int frame, bool throwNoSuchThread = true)
	{
		string typeName;
		return EvaluateExpressionChecked(s, thread, frame, out typeName, throwNoSuchThread);
	}

	/// <summary>
	/// Evaluates an expression in the target program.
	/// </summary>
	/// <param name="s">Expression to evaluate</param>
	/// <param name="thread">Thread ID to use</param>
	/// <param name="frame">Frame ID to use</param>
	public string EvaluateExpressionChecked(string s, int thread, int frame, out string typeName, bool throwNoSuchThread = true)
	{
		if (!Features.NativeGDBStringFormatting)
			s = Regex.Escape(s);

		var res = ProcessCommand(string.Format("-data-evaluate-expression \"{0}\"", s), thread, frame, out typeName, throwNoSuchThread, true);
		if (res == null)
			return null;
		return res.Result.TryGetString("value");
	}

	protected override ulong ReadProgramCounter(int thread)
	{
		ulong val;
		// Returns 0 when the evaluated $pc text doesn't parse as an address.
		if (!GDBController.GDBWorkaroundDatabase.ParseAddr(EvaluateExpression("$pc", thread, -1), out val))
			return 0;
		return val;
	}

	public void DeleteMarkedVariables()
	{
		List<string> vars = new List<string>();

		lock (variableObjects)
		{
			for (int i = 0; i < variableObjects.Count; i++)
				if (variableObjects[i].ShouldDeleteFromGDB)
				{
					vars.Add(variableObjects[i].Name);
					// The i-- keeps the loop on the element that shifted into the removed slot:
					// removing index 2 of 5 moves the old index 3 to index 2, and that element is
					// checked next.
					variableObjects.RemoveAt(i--);
				}
		}
		// The deletes are sent after the lock is released, so the lock isn't held during MI calls.
		foreach (var v in vars)
			ExecuteMI("-var-delete {0}", v);
	}


	public string GetVariableType(VariableObject variable)
	{
		MiOutput.MiRecord info;

		// A failed or non-"done" reply returns null and leaves the cache empty, so the next call
		// queries again.
		if (variable.CachedType == null)
		{
			info = GetValueOrThrow(ExecuteMI("-var-info-type {0}", variable.Name), true, false);
			if (info == null || info.Type != "done" || info.Result == null)
				return null;

			variable.CachedType = info.Result.TryGetString("type");
		}

		return variable.CachedType;
	}

	public string GetChildValue(VariableObject variable, string suffix)
	{
		// A FullName of "p" and a suffix of "x" give "p.x".
		string expr = variable.FullName + "." + suffix;
		if (!Features.NativeGDBStringFormatting)
			expr = ProgramExpressionEvaluator.EscapeRawString(expr);
		var info = ExecuteMIAndGetResult("-var-evaluate-expression {0}", expr);
		if (info == null)
			return null;

		return info.Result.TryGetString("value");

	}
}
