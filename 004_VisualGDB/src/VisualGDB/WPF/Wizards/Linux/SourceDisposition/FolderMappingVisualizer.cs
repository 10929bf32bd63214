using System;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	/// <summary>
	/// Shows how the source-disposition pages map the Windows directory to the Linux one
	/// (LinuxSourceDispositionPageControllerBase.FolderMapping): the two sides, the way the files
	/// get from one to the other, or why no mapping could be made.
	/// </summary>
	public class FolderMappingVisualizer : UserControl
	{
		public enum MappingMode
		{
			/// <summary>
			/// No mapping was found; only the side that is known is shown.
			/// </summary>
			None,
			/// <summary>
			/// The files are copied between the Windows and the Linux directory.
			/// </summary>
			SCP,
			/// <summary>
			/// The files stay on the Linux machine and are read over SSH directly.
			/// </summary>
			SCPDirect,
			/// <summary>
			/// A Linux folder shared through Samba and opened from Windows.
			/// </summary>
			SharedLin,
			/// <summary>
			/// A Windows folder mounted on the Linux machine.
			/// </summary>
			SharedWin,
			/// <summary>
			/// Paths that the user connects.
			/// </summary>
			Manual,
		}

		/// <summary>
		/// One mapping: the Windows and the Linux side (for a shared folder, the share's root on
		/// each side and the subfolder below both), its mode, or the error that stopped it.
		/// </summary>
		public class MappingLayout
		{
			public readonly RemoteHostSettings Host;
			public readonly string WindowsPath;
			public readonly string LinuxPath;
			public readonly string Subfolder;
			public readonly MappingMode Mode;
			public readonly Exception Error;

			public MappingLayout(RemoteHostSettings host, string windowsPath, string linuxPath, MappingMode mode)
				: this(host, windowsPath, linuxPath, null, mode)
			{
			}

			public MappingLayout(RemoteHostSettings host, string windowsPath, string linuxPath, string subfolder, MappingMode mode)
			{
				Host = host;
				WindowsPath = windowsPath;
				LinuxPath = linuxPath;
				Subfolder = subfolder;
				Mode = mode;
			}

			public MappingLayout(Exception error)
			{
				Error = error;
				Mode = MappingMode.None;
			}

			public override string ToString()
			{
				if (Error != null)
					return "Cannot map the folders: " + Error.Message;
				string windows = Subfolder == null ? WindowsPath : WindowsPath + "\\" + Subfolder;
				string linux = Subfolder == null ? LinuxPath : LinuxPath + "/" + Subfolder.Replace('\\', '/');
				string host = Host?.HostName ?? "Linux";
				switch (Mode)
				{
					case MappingMode.SCP:
						return $"{windows} <= copied => {host}:{linux}";
					case MappingMode.SCPDirect:
						return $"{windows} => SSH => {host}:{linux}";
					case MappingMode.SharedLin:
						return $"{windows} => Samba share of {host}:{linux}";
					case MappingMode.SharedWin:
						return $"{windows} => mounted on {host}:{linux}";
					case MappingMode.Manual:
						return $"{windows} <= your mapping => {host}:{linux}";
					default:
						return $"{windows ?? "?"} <= no mapping => {host}:{linux ?? "?"}";
				}
			}
		}

		public MappingLayout Layout
		{
			get { return (MappingLayout)GetValue(LayoutProperty); }
			set { SetValue(LayoutProperty, value); }
		}

		public static readonly DependencyProperty LayoutProperty =
			DependencyProperty.Register("Layout", typeof(MappingLayout), typeof(FolderMappingVisualizer), new PropertyMetadata(null, (d, e) => ((FolderMappingVisualizer)d).Content = new TextBlock { Text = e.NewValue?.ToString(), TextWrapping = TextWrapping.Wrap }));
	}
}
