namespace ObroVex.Engine
{
	/// <summary>
	/// The merging strategies' settings, one XML file each in the engine's data folder.
	/// </summary>
	public class MergingStrategyStore : KeyedFileStore<string, MergingStrategySetup>
	{
		public MergingStrategyStore(string directory)
			: base(directory, ".xml", s => s.ID)
		{
		}

		/// <summary>
		/// The settings of the strategy with the reference; null for no reference or a strategy
		/// without settings.
		/// </summary>
		public IValueStore<MergingStrategySetup> Find(string reference) => reference == null ? null : GetByKey(reference);
	}
}
