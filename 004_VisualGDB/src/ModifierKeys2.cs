/// <summary>
/// The drop effects of project-tree drags, value for value the shell's DROPEFFECT bits that the
/// project hierarchy passes on as they are: Shift = copy (1), Control = move (2), Alt = link (4).
/// Values are powers of two, so combinations such as Shift|Control stay distinct (3).
/// </summary>
public enum ModifierKeys2 { None = 0, Shift = 1, Control = 2, Alt = 4 }
