using BSPEngine;

/// <summary>
/// An editor control for one property entry of a PropertyGroupControl row.
/// </summary>
public interface IPropertyEditor
{
    PropertyEntry Property { get; }

    bool TrySelectValue(string value);

    string GetValue();
}
