/*
 * Converts the three-state YesNoAsk value to a nullable bool, mapping Ask to null. It throws for
 * any value outside the three named cases.
 */
using System;
using MeldeTia.Settings;

public static class SettingsExtensions
{
    public static bool? ToNullableBool(this YesNoAsk value)
    {
        switch (value)
        {
            case YesNoAsk.Ask: return null;
            case YesNoAsk.Yes: return true;
            case YesNoAsk.No: return false;
        }

        throw new ArgumentOutOfRangeException("value", value, "Unexpected value: " + value.ToString());
    }
}
