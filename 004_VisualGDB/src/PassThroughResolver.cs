/*
 * Build environment that substitutes nothing: both resolve methods return the input unchanged,
 * ignoring any arguments, and it reports no variables.
 */
using System.Collections.Generic;
using VisualGDBExtensibility;

public class PassThroughResolver : BuildEnvironment
{
    public override string Resolve(string str)
    {
        return str;
    }

    public override string ResolveWithArguments(string str, params string[] args)
    {
        return str;
    }


    public override IEnumerable<KeyValuePair<string, string>> GetVariables()
    {
        return new KeyValuePair<string, string>[0];
    }
}
