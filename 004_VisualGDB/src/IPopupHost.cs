using System;

/// <summary>
/// Content shown in a popup that may ask for the popup to be closed. The popup sets
/// CanRequestPopupClosing while it shows the content and listens to RequestClose until it closes.
/// </summary>
public interface IPopupHost
{
    bool CanRequestPopupClosing { get; set; }

    event EventHandler RequestClose;
}
