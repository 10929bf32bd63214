using System;

/// <summary>
/// Bit flags where Default is no bits set, and First and Second combine to 3.
/// </summary>
[Flags]
public enum SettingsFlags
{
  Default = 0,
  First = 1,
  Second = 2,
}
