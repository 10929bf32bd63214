/*
 * Links a terminal to its SSH channel and session; NormalTabContext replaces Channel on reconnect.
 */
using ManagedLibSSH2;

namespace SmarTTY.GUI.Backend
{
    class TerminalTag
    {
        public SSHChannel Channel;
        public SessionWrapper Session;
    }
}
