/*
 * Settings model that raises property-change notifications and carries a settable editing-mode
 * flag.
 */
using System.ComponentModel;

public interface IConnectionSettingsModel : INotifyPropertyChanged
{
    bool IsEditing { get; set; }
}
