using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

//
// This event notifies the session debug manager (SDM) that an arbitrary
// message should be shown to the user
//

internal partial class MessageEvent : ProgramScopedSyncEvent, IDebugMessageEvent2
{
    private readonly string m_message;

    public MessageEvent(IDebugProgram2 program)
        : base(program)
    {
    }

    public MessageEvent(IDebugProgram2 program, string message)
        : base(program)
    {
        m_message = message;
    }

    public override Type EventInterface { get { return typeof(IDebugMessageEvent2); } }

    // Retrieves a message to be displayed to the end user
    public int GetMessage(enum_MESSAGETYPE[] pMessageType, out string pbstrMessage, out uint pdwType, out string pbstrHelpFileName, out uint pdwHelpId)
    {
        // Every message is sent as plain output text, with no help file and no response expected.
        pMessageType[0] = enum_MESSAGETYPE.MT_OUTPUTSTRING;
        pbstrMessage = m_message;
        pdwType = 0;
        pbstrHelpFileName = null;
        pdwHelpId = 0;
        return VSConstants.S_OK;
    }

    // This function is used to the let the engine set the response from the
    // user to the message
    public int SetResponse (uint dwResponse)
    {
        // The user's response is ignored; S_OK is returned so the caller sees success.
        return VSConstants.S_OK;
    }
}
