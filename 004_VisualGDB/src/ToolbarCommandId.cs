using System.Runtime.InteropServices;

/// <summary>
/// Command IDs are exchanged numerically with the host, so existing values must never be
/// renumbered. The sequence skips 4097, 4108 and 4113.
/// </summary>
[Guid("a64e6028-fb54-4fd5-8878-c8d96d0ee5f1")]
public enum ToolbarCommandId : int
{
    Command1 = 4096,
    Command2 = 4098,
    Command3 = 4099,
    Command4 = 4100,
    Command5 = 4101,
    Command6 = 4102,
    Command7 = 4103,
    Command8 = 4104,
    Command9 = 4105,
    Command10 = 4106,
    Command11 = 4107,
    Command12 = 4109,
    Command13 = 4110,
    Command14 = 4111,
    Command15 = 4112,
    Command16 = 4114,
    Command17 = 4115,
    Command18 = 4116,
    // The two toolbar buttons that MenuCommandManager registers for the SSH host and source-cache
    // managers; the ids are those that part 014's copy gives the same two commands.
    ManageSourceCacheButton = 274,
    ManageSavedHostsButton = 278,
}
