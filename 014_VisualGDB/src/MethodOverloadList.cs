/*
 * Answers the editor's method-tip queries (count, name, description, return type and parameters)
 * by indexing into one fixed array of overloads. DelimiterOptions can override the bracket
 * characters shown around the parameters.
 */
using Microsoft.VisualStudio.Package;

class MethodOverloadList : Microsoft.VisualStudio.Package.Methods
{
    readonly MethodOverload[] overloads;
    public readonly int ContextId;
    public readonly DelimiterOptions options;

    public MethodOverloadList(MethodOverload[] overloads, int contextId, DelimiterOptions options)
    {
        this.ContextId = contextId;
        this.options = options;

        // A null array is replaced with an empty one, so GetCount returns 0 instead of throwing.
        this.overloads = (overloads != null) ? overloads : new MethodOverload[0];
    }

    public override string OpenBracket
    {
        get
        {
            // A zero character keeps the base bracket. Any other character becomes a one-character
            // string, so '[' gives "[".
            return options.OpenBracket == 0 ? base.OpenBracket : new string(options.OpenBracket, 1);
        }
    }
    public override string CloseBracket
    {
        get
        {
            return options.CloseBracket == 0 ? base.CloseBracket : new string(options.CloseBracket, 1);
        }
    }

    public override int GetCount()
    {
        return this.overloads.Length;
    }

    public override string GetName(int index)
    {
        // Indexes are not range-checked here, and an index outside the array throws
        // IndexOutOfRangeException.
        return this.overloads[index].Name;
    }

    public override string GetDescription(int index)
    {
        return this.overloads[index].Description;
    }

    public override string GetType(int index)
    {
        return this.overloads[index].ReturnType;
    }

    public override void GetParameterInfo(int methodIndex, int parameterIndex, out string name, out string display, out string parType)
    {
        MethodOverload.OverloadParameter par = this.overloads[methodIndex].Parameters[parameterIndex];
        name = par.Name;
        display = par.Display;
        parType = par.Description;
    }

    public override int GetParameterCount(int methodIndex)
    {
        // A null Parameters array counts as zero parameters, although GetParameterInfo still
        // indexes Parameters directly.
        return this.overloads[methodIndex].Parameters != null ? this.overloads[methodIndex].Parameters.Length : 0;
    }
}
