/// <summary>
/// Tells that the property named <paramref name="propertyName"/> of a project tree node changed.
/// </summary>
public delegate void PropertyChangedHandler(BindableBase sender, string propertyName);
