using System;

/// <summary>
/// What a source file's adornment can do with the code window view it is placed in: reach the
/// view's editor session, attach a WPF bar above or below the text, give the view the focus and add
/// the classic navigation drop-down bars.
/// </summary>
public interface AdornmentViewBase
{
    EditorSession Buffer { get; }

    /// <summary>
    /// Attaches the WPF element as a bar of the view; disposing the result removes it.
    /// </summary>
    IDisposable CreateAdornment(object bar, bool toBack);

    void ForceFocus();

    /// <summary>
    /// One combo per entry; null when the code window has no drop-down bar manager. Disposing the
    /// result removes the bar.
    /// </summary>
    IDisposable AddDropdownBars(DropdownEntry[] rows);
}
