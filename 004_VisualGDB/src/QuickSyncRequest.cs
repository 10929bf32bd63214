using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

/// <summary>
/// In default(QuickSyncRequest), the array and string fields are null, not empty.
/// </summary>
public struct QuickSyncRequest
{
    public FileEntry3[] Outputs;
    public string Name;
    public FileEntry3[] Inputs;
    public string Path;
    public ProfileSource Source;
    public SyncPolicy Policy;
    public SyncContext Context;
    public ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger Trigger;
}
