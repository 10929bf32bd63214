namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// The samples a new project can start from, as GenericSampleSelectionPage lists them.
	/// </summary>
	public interface ISampleList
	{
		/// <summary>
		/// May throw when the samples' source (an SDK) cannot be read; the page shows the error.
		/// </summary>
		GenericSampleSelectionPage.SampleObject[] LoadSamples();
	}
}
