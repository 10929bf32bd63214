/*
 * Controls that expose an error text with a change event; SDK selectors also react to toolchain
 * changes.
 */
using System;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
    public interface IErrorProducingControl
    {
        string Error { get; }
        event EventHandler ErrorChanged;
    }

    public interface ISimpleSDKSelector : IErrorProducingControl
    {
        void OnToolchainChanged(ManagedToolchain toolchain);
    }
}
