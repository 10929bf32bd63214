/*
 * Forwards a boolean field's written value to the diagnostics verbose-output switch; reading
 * leaves the value unchanged.
 */
using System.Reflection;

internal class BoolFieldSerializer : FieldHookBase
{
    public void ReadValue(FieldInfo field, ref object value)
    {
    }

    public void WriteValue(FieldInfo field, ref object value)
    {
        if (value is bool enabled)
        {
            Diagnostics4.EnableVerboseOutput(enabled, true);
        }
    }
}
