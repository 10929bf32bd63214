/*
 * Groups the Pico SDK settings: where the SDK comes from, a board name with SSID and password
 * strings, and how closely a reference matches.
 */
namespace VisualGDB.Integration.RaspberryPi.Tools
{
    public enum PicoSDKSource
    {
        Package,
        Git,
        Manual,
        Embedded
    }

    public struct PicoSDKConfiguration
    {
        public string Board;
        public string SSID;
        public string Password;
    }

    public enum PicoSDKReferenceMatch
    {
        /// <summary>
        /// The values rise from 0 to 2 as the match gets closer, so a larger number always means a
        /// closer match.
        /// </summary>
        NoMatch, MatchExceptSubdirectory, FullMatch
    }
}
