/*
 * A disposable keyboard handler: HandleKey takes a click with its modifiers, ActiveKeymap can be
 * swapped, and KeyPressed hands listeners the handler and a MemoryUsageInfo.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public interface IKeyboardHandler : IDisposable
{
    IAnnotationLink ActiveKeymap { get; set; }
    void HandleKey(ClickArgs2 args, PortableKeyModifiers modifiers);
    MemoryUsageInfo LastEvent { get; }
    event ValueChangedHandler2<IKeyboardHandler, MemoryUsageInfo> KeyPressed;
    bool IsRepeating { get; }
    bool IsEnabled { get; }
}
