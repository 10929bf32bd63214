/*
 * Two-value mode; Auto is zero and therefore the default.
 */
namespace BSPEngine
{
    public enum RemoteToolMode
    {
        Auto = 0,

        LocateManually
    }
}
