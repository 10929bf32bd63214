/*
 * Declares contracts for command and menu state, pane and document flags, and popup-session
 * creation, with no logic of its own. MenuHost extends CommandHost with a separate
 * reload-availability state and its own change event.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

internal interface CommandHost
{
    object[] Items { get; }

    object Current { get; set; }

    CommandState State { get; }

    event EventHandler Changed;
}

internal interface MenuHost : CommandHost
{
    void ReloadState();

    CommandState ReloadAvailabilityStatus { get; }

    event EventHandler ReloadAvailabilityChanged;
}

/// <summary>
/// Hidden is zero, so an unset CommandState field defaults to Hidden.
/// </summary>
internal enum CommandState
{
    Hidden = 0,
    Disabled = 1,
    Enabled = 2,
}

internal interface CommandItemSource
{
    DynamicCommandItem[] Items { get; }
}

internal interface DynamicCommandItem
{
    void Execute();
}

internal interface ControllerBase
{
    void ShowExistingWindow();

    bool QueryCommandStatus(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost result);

    void DisableWindow();

    void Suspend();
}

internal interface ContextBinding
{
    bool IsEnabled { get; set; }
}

internal interface SessionFactoryBase
{
    IPopupSession GetPopupSession(IVsTextView view, SourceCoordinates position);
}

public interface IActivationProvider
{
    object GetValue();
}

/// <summary>
/// Each value is a distinct power of two, so values can be combined bitwise.
/// </summary>
internal enum PaneFlags
{
    Dockable = 1,
    Floating = 2,
    Tabbed = 4,
    Hidden = 8,
}

/// <summary>
/// Each value is a single bit, four bit positions apart (1, 16, 256 and so on), so combined flags
/// never overlap.
/// </summary>
public enum DocumentFlags
{
    ReadOnly = 1,
    Modified = 16,
    Hidden = 256,
    Temporary = 4096,
    External = 65536,
    Pinned = 1048576,
}
