using System.Windows;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Starts every browse dialog under the given resources in one fixed directory and remembers
	/// nothing the user picks.
	/// </summary>
	public class FixedPersistentDirectoryManager : IPersistentDirectoriesManager
	{
		readonly string _Directory;

		public FixedPersistentDirectoryManager(string directory)
		{
			_Directory = directory;
		}

		public static void Register(ResourceDictionary resources, string directory)
		{
			resources[ModelTransformerKeys.PersistentDirectoriesManager] = new FixedPersistentDirectoryManager(directory);
		}

		public string TryGetDefaultDirectory(FrameworkElement element) => _Directory;

		public void SetDefaultDirectory(FrameworkElement element, string dir)
		{
		}
	}
}
