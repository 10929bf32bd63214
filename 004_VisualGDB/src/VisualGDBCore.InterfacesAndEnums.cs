/*
 * Declares contracts for reading objects from byte buffers, readiness, labels, key lookups and
 * asynchronous results, plus enums for expansion, activity, outcomes, access bits and power.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

internal interface IPayloadReader
{
    int Position { get; }
    object ReadObject(byte[] data, int offset);
}

public enum NodeExpansionMode
{
    Expanded = 1,
    Collapsed = 0,
}

public interface IReadinessState
{
    bool IsReady { get; }
}

public interface IAsyncOperation<TResult> : IRunningTask, System.ComponentModel.INotifyPropertyChanged
{
    bool IsCompleted { get; }
    event EventHandler StateChanged;
    TResult Result { get; }
}

public enum ActivityState
{
    Active = 1,
    Inactive = 2,
    None = 0,
}

public interface IDisplayable
{
    string Label { get; }
}

public interface IValueLookup
{
    bool TryGetValue(string key, out string value);
    string GetName();
}

public enum OperationResult
{
    Success = 1,
    Failure = 0,
}

/// <summary>
/// Every member except None is a distinct single bit, so values can be combined with bitwise OR;
/// None is zero.
/// </summary>
public enum AccessFlags2
{
    Hidden = 0x80,
    Execute = 0x4,
    Create = 0x10,
    Read = 0x1,
    None = 0x0,
    Append = 0x20,
    Temporary = 0x1000,
    Share = 0x40,
    Write = 0x2,
    Locked = 0x100,
    Delete = 0x8,
}

/// <summary>
/// Off is 0 and On is 1 by declaration order, so a default PowerState is Off.
/// </summary>
public enum PowerState
{
    Off,
    On,
}
