/*
 * Looks up the variable specs for a name, and a spec's name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IDescriptorMapper
{
    VariableModel.VariableSpec[] FindCodes(string name);
    string GetName(VariableModel.VariableSpec spec);
}
