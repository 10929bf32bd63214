namespace BSPEngine
{
	/// <summary>
	/// A folder of BSP source files that a sample adds to the new project (the classic embedded
	/// wizard puts it into Solution Explorer as a folder named Name, "Shared sources" when
	/// unnamed, with its Files and, below it, its Subdirs).
	/// </summary>
	public class VirtualSourceDir
	{
		public string Name;
		/// <summary>
		/// Paths of the files, with $$NAME$$ references to the BSP's variables.
		/// </summary>
		public string[] Files;
		public VirtualSourceDir[] Subdirs;
	}
}
