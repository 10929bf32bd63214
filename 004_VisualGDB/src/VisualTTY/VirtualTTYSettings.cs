/*
 * Terminal setting choices: authentication kinds, header sides, themes, virtual terminal modes,
 * and X server types whose members carry display texts, except Custom.
 */
namespace VisualTTY
{
    public enum AuthType
    {
        Password,
        PublicKey,
        OpenSSHKey
    }

    public enum HeaderOrientation
    {
        Top,
        Left,
        Right,
        Bottom
    }

    public enum SmarTTYTheme
    {
        Dark,
        Light
    }

    public enum VirtualTerminalMode
    {
        Ask,
        Enabled,
        Disabled
    }

    public enum XServerType
    {
        [DisplayText("Ask on first use")]
        Ask,
        [DisplayText("vcxsrv (recommended)")]
        Vcxsrv,
        [DisplayText("XMing (legacy)")]
        XMing,
        Custom
    }
}
