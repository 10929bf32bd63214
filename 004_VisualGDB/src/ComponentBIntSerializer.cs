/*
 * Copies an integer field's written value into the user settings' ComponentB entry; reading leaves
 * the value unchanged.
 */
using System.Reflection;

internal class ComponentBIntSerializer : FieldHookBase
{
    public void ReadValue(FieldInfo field, ref object value)
    {
    }

    public void WriteValue(FieldInfo field, ref object value)
    {
        if (value is int componentValue)
        {
            AppHost.ActionRunner.UserSettings.Components.ComponentB = componentValue;
        }
    }
}
