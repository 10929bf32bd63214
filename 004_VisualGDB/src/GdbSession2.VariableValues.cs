/*
 * Reads variable values from the debugger with the MI command "-var-evaluate-expression", caching
 * a variable's own value on its Info object while child field values are fetched fresh on every
 * call; both return null when no usable result comes back.
 */
using static MiOutput;
public partial class GdbSession2 : GdbSession
{

    public string GetVariableValue(VariableObject variable)
    {
        // While nothing is cached, every call queries again.
        if (variable.Info.Value == null)
        {
            CommandResult command = ExecuteMi("-var-evaluate-expression " + variable.Name, default(CommandOptions2));
            MiResponse r = ParseResult(command, true, true);

            if (r == null || r.Results == null)
                return null;
            if (r.RecordClass != "done")
                return null;

            variable.Info.Value = r.Results.GetString("value");
        }

        return variable.Info.Value;
    }

    public string GetChildValue(VariableObject variable, string fieldName)
    {
        string ex = variable.Name + "." + fieldName;
        // Under LLDB the dotted expression is quoted as a single argument.
        if (VersionInfo.IsLldb)
            ex = KeyValueSplitter.Quote(ex);

        var r = ExecuteDoneCommand("-var-evaluate-expression " + ex, default(CommandOptions2));
        if (r == null)
            return null;
        return r.Results.GetString("value");
    }
}
