/*
 * Creates GDB/MI variable objects from expressions and asks the debugger for expression
 * completions. CreateVariable sends -var-create, requires the reply's b to be "done", and copies
 * value, type and numchild from the reply into a new VariableObject. CreateFromState passes it an
 * expression and context from fa, using frame 0. CompleteExpression sends -complete and records in
 * i1 whether a reply carried a matches list, so later calls can skip the command.
 */
using System;
using System.Collections.Generic;
using Dravidor;
using MeldeTia.Tools;

public partial class GdbSession : GdbDebugger
{
	public VariableObject CreateVariable(string expression, int contextId, int frameIndex, out string errorMessage, string displayName = null)
	{
		DeleteMarkedVariables();
		errorMessage = null;
		string escapedExpression = expression;
		// The expression sits inside double quotes in the command, so its quotes are escaped
		// unless j4.f is set; a"b becomes a\"b.
		if (!this.j4.f)
			escapedExpression = escapedExpression.Replace("\"", "\\\"");

		MiOutput.MiRecord reply = this.a(string.Format("-var-create - * \"{0}\"", escapedExpression), contextId, frameIndex, out errorMessage, true, true);
		if (reply == null)
			return null;

		// A reply other than "done" yields null, with errorMessage set from its msg field when
		// present.
		if (reply.b != "done")
		{
			if (reply.c != null)
				errorMessage = reply.c.g("msg");
			return null;
		}

		if (reply.c == null)
			return null;

		string name = reply.c.g("name");
		if (name == null)
			return null;

		VariableObject variable = new VariableObject(this, name, displayName != null ? displayName : expression, true, contextId, frameIndex);
		variable.h.a = reply.c.g("value");
		variable.h.c = reply.c.g("type");
		variable.h.b = reply.c.i("numchild", -1);
		return variable;
	}

	public string[] CompleteExpression(string expression)
	{
		bool? completionSupported = this.i1;
		// False means an earlier reply had no matches list, so null is returned without sending
		// the command.
		if (completionSupported.GetValueOrDefault() == false & completionSupported.HasValue)
			return null;

		CommandResult result = this.ma("-complete \"{0}\"", expression);
		if (result == null)
			return null;

		MiOutput.MiRecord record = this.e3(result, true, false);
		MiOutput.MiValue matchesValue = null;
		if (record != null)
			matchesValue = record.a("matches");

		MiOutput.MiList matches = matchesValue as MiOutput.MiList;
		if (matches == null)
		{
			// Only the first answer sets i1; a later missing list leaves a stored true unchanged.
			if (!this.i1.HasValue)
				this.i1 = false;
			return null;
		}

		if (!this.i1.HasValue)
			this.i1 = true;

		List<MiOutput.MiValue> items = matches.a;
		if (items == null)
			return null;

		return items.ArraySelect<MiOutput.MiValue, string>(FrameAddressHelpers.j.g);
	}

	public VariableObject CreateFromState()
	{
		CommandModel.w1 state = this.fa;
		if (state.b == null)
			return null;
		string errorMessage;
		return CreateVariable(state.b, state.a, 0, out errorMessage, GdbSession.r1);
	}
}
