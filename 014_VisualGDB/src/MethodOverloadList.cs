using Microsoft.VisualStudio.Package;

class MethodOverloadList : Microsoft.VisualStudio.Package.Methods
{
    readonly MethodOverload[] overloads;
    public readonly int ContextId;
    public readonly DelimiterOptions options;

    public MethodOverloadList(MethodOverload[] _m, int _index, DelimiterOptions options)
    {
        this.ContextId = _index;
        this.options = options;

        // A null overload array is treated as empty, so GetCount returns zero rather than
        // throwing.
        this.overloads = (_m != null) ? _m : new MethodOverload[0];
    }

    public override string OpenBracket
    {
        get
        {
            // A zero delimiter character falls back to the base class bracket; otherwise that
            // single character is used.
            return options.b == 0 ? base.OpenBracket : new string(options.b, 1);
        }
    }
    public override string CloseBracket
    {
        get
        {
            return options.c == 0 ? base.CloseBracket : new string(options.c, 1);
        }
    }

    public override int GetCount()
    {
        return this.overloads.Length;
    }

    public override string GetName(int index)
    {
        return this.overloads[index].a;
    }

    public override string GetDescription(int index)
    {
        return this.overloads[index].b;
    }

    public override string GetType(int index)
    {
        return this.overloads[index].e;
    }

    public override void GetParameterInfo(int methodIndex, int parameterIndex, out string name, out string display, out string parType)
    {
        // Indexes are not range checked here; the caller must stay within GetCount and
        // GetParameterCount.
        MethodOverload.OverloadParameter par = this.overloads[methodIndex].c[parameterIndex];
        name = par.a;
        display = par.c;
        parType = par.b;
    }

    public override int GetParameterCount(int methodIndex)
    {
        // An overload with no parameter array reports zero parameters.
        return this.overloads[methodIndex].c != null ? this.overloads[methodIndex].c.Length : 0;
    }
}
