/*
 * Attribute carrying a name and a set of activation reason flags, which default to None when
 * omitted.
 */
using System;
using ZalmeZa.GUI;

public class ActivationReasonAttribute : Attribute
{
    public readonly string Name;
    public readonly ActivationReasonFlags Reasons;

	public ActivationReasonAttribute(string name, ActivationReasonFlags reasons = ActivationReasonFlags.None)
    {
        this.Name = name;
        this.Reasons = reasons;
    }

}
