/*
 * An exception with a fixed message that records which wizard kind conflicted.
 */
using System;

public class ConflictingWizardException : Exception
{
    /// <summary>
    /// Set once by the constructor and read-only afterward.
    /// </summary>
    public readonly ConflictingWizardException.WizardKind Kind;

    public ConflictingWizardException(ConflictingWizardException.WizardKind kind)
        : base("Another wizard was requested")
    {
        this.Kind = kind;
    }

    public enum WizardKind
    {
        Current = 0,
        Another = 1,
    }
}
