/*
 * Base class that raises PropertyChanged with a given property name for subclasses to call;
 * nothing is raised when no handler is attached.
 */
#pragma warning disable 1591

namespace Dravidor.GUI.WPF.Basics
{
	using System.Reflection;
	using System.ComponentModel;

	[System.Reflection.Obfuscation(Exclude = true)]
    public class NotifyPropertyChangedImpl : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
