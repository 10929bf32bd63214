namespace Dravidor.GUI.Portable.ModelHelpers
{
	/// <summary>
	/// Where a sample-selection view finds the example projects of an SDK. Caption is the text
	/// shown when there are none (null for the view's own).
	/// </summary>
	public interface IEnableBase
	{
		string Caption { get; }

		SourceEntry[] LoadExamples();
	}
}
