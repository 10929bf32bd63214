/// <summary>
/// Values are powers of two, so combinations such as Shift|Control stay distinct (3).
/// </summary>
public enum ModifierKeys2 { None = 0, Shift = 1, Control = 2, Alt = 4 }
