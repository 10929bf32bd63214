/*
 * Lists a stack frame's local variables and evaluates expressions through GDB/MI commands, chosen
 * by thread and frame. ListLocals first deletes tracked variable objects that were in scope. It
 * then asks the debugger for the frame's local names and builds a variable object for each one
 * through RunCommandByKind. The evaluation helpers all go through EvaluateCore, which sends
 * -data-evaluate-expression and returns the "value" result. Address and program-counter lookups
 * parse that returned string. GetVariableType caches the type it queries on the variable object.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public partial class GdbSession2 : GdbSession
{

	public List<VariableObject> ListLocals(int thread, int frame)
	{
		DeleteTrackedVariables();
		// When ListLocalsSupported is set, the command is -stack-list-variables, otherwise
		// -stack-list-locals. The same word is the name of the result list read below, and the 0
		// argument asks for names without values.
		string LocalsMethod = (Settings.Features.ListLocalsSupported) ? "variables" : "locals";
		MiOutput.MiResponse objLocals = ExecuteFrameCommand("-stack-list-" + LocalsMethod + " 0", ResponseSession.DebugThread.FromThreadId(thread), frame, false, false);
		if(objLocals == null)
			return null;
		IEnumerable<MiOutput.MiValue> vars = DataExtensions.EnsureNotNull(objLocals.Results.GetList(LocalsMethod));
		VariableObject retVal = null;
		// The last recorded result variable is put first in the list only when frame 0 is listed
		// on the same thread that recorded it.
		if (frame == 0 && LastResultVariable.Name != null && LastResultVariable.ThreadId == thread)
				retVal = this.GetCurrentVariable();
		List<VariableObject> res = new List<VariableObject>();
		if (retVal != null)
			res.Add(retVal);
		foreach (MiOutput.MiValue ci in vars)
		{
			// An entry may be a bare name=value result or a tuple with a "name" field. Any other
			// entry, or one without a name, is skipped.
			MiOutput.MiInstruction tv = ci as MiOutput.MiInstruction;
			string name = null;
			if (tv != null)
			{
				if (tv.Name == "name")
					name = tv.Value.AsString();
			}
			else
			{
				MiOutput.MiTuple vl = ci as MiOutput.MiTuple;
				if (vl != null)
					name = vl.GetString("name");
			}

			if (name == null)
				continue;
			string barType;
			// The type output is not used here, and a null from RunCommandByKind simply leaves
			// that name out of the list.
			VariableObject vi = RunCommandByKind(name, thread, frame, out barType, null);
			if (vi != null)
				res.Add(vi);

		}
		return res;
	}

	public bool TryEvaluateAddress(string name, out UInt64 address, int stackFrame = -1, int thread = -1)
	{
		// Thread and frame default to -1 and are passed in EvaluateExpression's order. The result
		// is whatever ParseAddr reports for the evaluated text.
		return GDBController.GDBWorkaroundDatabase.ParseAddr(EvaluateExpression(name, thread, stackFrame, true),out address);
	}

	public string EvaluateExpression(string expression, int thread = -1, int stackFrame = -1, bool AlreadyEscaped = true)
	{
		string rubbish;
		return EvaluateCore(expression, ResponseSession.DebugThread.FromThreadId(thread), stackFrame, out rubbish, AlreadyEscaped);
	}

	public string EvaluateInRegister(string expression, RegisterRef threadRef, int stackFrame, bool AlreadyEscaped = true)
	{
		string rubbish;
		return EvaluateCore(expression, ResponseSession.DebugThread.FromThreadRef(threadRef), stackFrame, out rubbish, AlreadyEscaped);
	}

	public string EvaluateWithStatus(string expression, int thread, int stackFrame, out string valueimage, bool AlreadyEscaped = true)
	{
		return EvaluateCore(expression, ResponseSession.DebugThread.FromThreadId(thread), stackFrame, out valueimage, AlreadyEscaped);
	}

	/// <summary>
	/// Executes -data-evaluate-expression with a potentially modified expression.
	/// </summary>
	/// <param name="expression">Expression string.</param>
	/// <param name="thread">Thread.</param>
	/// <param name="stackFrame">Stack frame.</param>
	/// <param name="valueimage">Textual representation of the expression result.</param>
	/// <param name="AlreadyEscaped">Specifies whether the expression has been already escaped or not.</param>
	/// <returns>Value of the expression, or null if the command failed.</returns>
	internal string EvaluateCore(string expression, ResponseSession.DebugThread thread, int stackFrame, out string valueimage, bool AlreadyEscaped = true)
	{
		// For LLDB, regex special characters such as $ and . get a backslash before the expression
		// is placed inside the quoted command.
		if (VersionInfo.IsLldb)
			expression = System.Text.RegularExpressions.Regex.Escape(expression);

		MiOutput.MiResponse Obj = ExecuteFrameSensitive(string.Format("-data-evaluate-expression \"{0}\"", expression), thread, stackFrame, out valueimage, AlreadyEscaped, true);
		if (Obj != null)
			return Obj.Results.GetString("value");
		else
			return null;
	}

	/// <summary>
	/// Returns current PC register value
	/// </summary>
	/// <param name="thread"></param>
	/// <returns></returns>
	internal override ulong GetProgramCounter(ResponseSession.DebugThread thread)
	{
		string rubbish;
		ulong res;
		// Evaluates $pc with frame -1 for the given thread. If the value can't be parsed as an
		// address, 0 is returned.
		if (!GDBController.GDBWorkaroundDatabase.ParseAddr(EvaluateCore("$pc", thread, -1, out rubbish, true), out res))
			return 0;
		return res;
	}

	public ulong GetProgramCounterForThread(int thread)
	{
		return GetProgramCounter(ResponseSession.DebugThread.FromThreadId(thread));
	}

	public void DeleteTrackedVariables()
	{
		List<string> objectsToDelete = new List<string>();
		lock(trackedVariables)
		{
			// After RemoveAt(i), decrementing i makes the next pass check the element that shifted
			// into slot i. Each -var-delete is sent only after the lock is released.
			for (int i = 0; i < trackedVariables.Count; i++)
			{
				if (trackedVariables[i].wasInScope)
				{
					objectsToDelete.Add(trackedVariables[i].Name);
					trackedVariables.RemoveAt(i);
					i--;
				}
			}
		}
		foreach (string s in objectsToDelete)
			ExecuteMi("-var-delete " + s);
	}

	/// <summary>
	/// Get the type of the VariableObject.
	/// </summary>
	public string GetVariableType(VariableObject vi)
	{
		MiOutput.MiResponse obj;
		// The type is queried once and then served from vi.Info.Type. A failed or non-"done"
		// response returns null without caching anything, so the next call asks again.
		if(vi.Info.Type == null)
		{
			obj = ParseResult(this.ExecuteMi("-var-info-type "+ vi.Name), true, false);
		}
		else
			return vi.Info.Type;
		
		if(obj == null || obj.RecordClass != "done" || obj.Results == null)
			return null;
		else
			vi.Info.Type = obj.Results.GetString("type");

		return vi.Info.Type;
	}
}
