public partial class GdbSession2 : GdbSession
{

    public string GetVariableValue(VariableObject variable)
    {
        // The value is cached on the variable state; a non-null cache skips the debugger round
        // trip, so clearing DeferredValue is what forces a re-read.
        if (variable.State.DeferredValue == null)
        {
            CommandResult command = StartCommand("-var-evaluate-expression " + variable.Name, default(CommandOptions2));
            MiResponse r = WaitForResponse(command, true, true);

            if (r == null || r.Results == null)
                return null;
            // Failed results leave the cache null, so the next call asks the debugger again.
            if (r.Status != "done")
                return null;

            variable.State.DeferredValue = r.Results.GetValue("value");
        }

        return variable.State.DeferredValue;
    }

    public string GetChildValue(VariableObject variable, string fieldName)
    {
        string ex = variable.BasicExpression + "." + fieldName;
        // Without fast evaluation the joined expression is quoted before being sent.
        if (!this.Settings.FastEvaluation)
            ex = KeyValueSplitter.Quote(ex);

        var r = RunCommand("-var-evaluate-expression " + ex, default(CommandOptions2));
        if (r == null)
            return null;
        return r.Results.GetValue("value");
    }
}
