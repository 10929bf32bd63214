namespace GalleRio.CppEngine
{
	/// <summary>
	/// Used to get the visual appearance settings for static code and raw memory visualization.
	/// </summary>
	public interface ICodeVisualSettingsProvider
	{
		/// <summary>
		/// Settings for static code views; raw memory views use the separate getter below.
		/// </summary>
		CodeVisualSettings GetCodeVisualSettings();
		MemoryVisualSettings GetMemoryVisualSettings();
	}	
}
