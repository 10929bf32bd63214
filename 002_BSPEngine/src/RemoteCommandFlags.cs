/*
 * Combinable flags for remote commands, each occupying its own bit.
 */
using System;

namespace BSPEngine
{
    [Flags]
    public enum RemoteCommandFlags
    {
        None,
        UseSUDO = (1 << 0),
        NoTerminalEmulation = (1 << 1)
    }
}
