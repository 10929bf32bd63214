/*
 * Implements IVariableExpander by returning every input string unchanged.
 */
using System;

public class PassThroughVariableResolver : BSPEngine.IVariableExpander
{
    public string ExpandVariables(String a)
    {
        return a;
    }
}
