using System;
using Dravidor;
using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// A scrollbar docked into a read-only text browser; Register attaches it with the given dock
/// style.
/// </summary>
public interface IDockableSlider : IDisposable
{
    ScrollLimits Limits { get; set; }
    /// <summary>
    /// Changing Value raises ValueChanged; Maximum is read-only and follows Limits.
    /// </summary>
    int Value { get; set; }
    bool Visible { get; set; }
    int Width { get; }
    int Height { get; }
    int Maximum { get; }

    event EventHandler ValueChanged;
    void Register(ReadonlyTextBrowser container, DockStyle style);
}
