/// <summary>
/// Receives one value (a logged line, a changed setting).
/// </summary>
public delegate void ValueHandler<T>(T value);
