/*
 * Holds one missing header file for a bound view. Which of its two UI elements shows depends on
 * whether a resolved location has been set.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace GalleRio.IntelliSense
{
	[Obfuscation(Exclude = true)]
	public class MissingHeaderFileEntry : INotifyPropertyChanged
	{
		string _FileName;
		string _ResolvedLocation;

		public Visibility BrowseButtonVisibility => string.IsNullOrEmpty(_ResolvedLocation) ? Visibility.Visible : Visibility.Collapsed;
		public Visibility FoundMessageVisibility => !string.IsNullOrEmpty(_ResolvedLocation) ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>
		/// The property is write-only. Setting it raises change notifications for both visibility
		/// properties rather than for its own name, so a null or empty value makes the browse
		/// button visible again.
		/// </summary>
		public string ResolvedLocation
		{
			set
			{
				_ResolvedLocation = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrowseButtonVisibility)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoundMessageVisibility)));
			}
		}

		public string FileName
		{
			get
			{
				return _FileName;
			}
			set
			{
				_FileName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
