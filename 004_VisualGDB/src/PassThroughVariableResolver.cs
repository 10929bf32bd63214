using System;

/// <summary>
/// Returns every value unexpanded.
/// </summary>
public class PassThroughVariableResolver : IEndpointHost
{
    public string ExpandValue(String a)
    {
        return a;
    }
}
