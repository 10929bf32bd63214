/*
 * Describes a code map backend by its scanner, command handlers, service identity, version,
 * priority and hover support, plus an event for status text changes.
 */
using System;
using System.Windows;
using ZalmeZa.WindowsUtils;
using ZalmeZa.Editor;
using Dravidor.LanguageServices.Interfaces;

public interface ICodeMapBackend
{
    r14 Scanner { get; }
    ICommandHandler[] Menus { get; }
    Guid ServiceId { get; }
    int Version { get; }
    int Priority { get; }
    bool SupportsHover { get; }
    event Action<string> StatusChanged;
}
