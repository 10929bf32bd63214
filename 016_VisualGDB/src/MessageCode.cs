/// <summary>
/// Names Win32 window message numbers. Message12B and Message12D carry their hexadecimal values,
/// 0x12B (299) and 0x12D (301), as names.
/// </summary>
public enum MessageCode
{
    DeadChar = 259,
    SysKeyDown = 260,
    SysChar = 262,
    SysDeadChar = 263,
    UniChar = 265,
    InitDialog = 272,
    HScroll = 276,
    InitMenuPopup = 279,
    EnterIdle = 289,
    MenuRButtonUp = 290,
    MenuDrag = 291,
    UninitMenuPopup = 293,
    UpdateUIState = 296,
    Message12B = 299,
    Message12D = 301,
    RButtonDown = 516,
    ExitMenuLoop = 530,
    NextMenu = 531,
}
