using System;
using System.Collections.Generic;
using MeldeTia.Tools;

/// <summary>
/// The variable source a descriptor rule returns for one property (the Arduino compiler or
/// linker flags, the mbed flags of one kind, the mbed_app.json settings): the statement that
/// holds it and the property itself, which has no sub-properties.
/// </summary>
public class DescriptorResult : VariableModel.IVariableSource
{
    private readonly ComponentReference _Statement;
    private readonly VariableModel.IPropertyContainer _Property;

    public DescriptorResult(ComponentReference statement, VariableModel.IPropertyContainer property)
    {
        _Statement = statement;
        _Property = property;
    }

    public IEnumerable<ComponentReference> Modules => new[] { _Statement }.WhereNotNullArray();

    public IEnumerable<KeyValuePair<string, VariableModel.IPropertyContainer>> Registers => new[] { new KeyValuePair<string, VariableModel.IPropertyContainer>(null, _Property) };

    public VariableModel.IPropertyContainer GetVariables(string name, bool create = true)
    {
        if (string.IsNullOrEmpty(name))
            return _Property;
        if (create)
            throw new Exception("The property has no sub-property " + name);
        return null;
    }
}
