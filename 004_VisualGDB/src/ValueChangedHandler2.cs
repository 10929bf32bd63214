/// <summary>
/// A handler receiving a typed sender and a typed value as its two arguments.
/// </summary>
public delegate void ValueChangedHandler2<TSender, TValue>(TSender sender, TValue value);
