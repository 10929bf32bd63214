/*
 * A log of messages with project filters that raises MessagesChanged with the log as its sender.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public interface IMessageLog
{
    ItemInfo[] AllMessages { get; }
    event ArgsEventHandler<IMessageLog, CommandEventArgs> MessagesChanged;
    FilterSet ProjectFilters { get; }
}
