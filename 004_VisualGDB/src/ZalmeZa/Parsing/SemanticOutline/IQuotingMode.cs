using System.ComponentModel;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The editor of a node's quoting mode that the scope configurator shows; raises PropertyChanged
	/// when the user changes it.
	/// </summary>
	public interface IQuotingMode : INotifyPropertyChanged
	{
		/// <summary>
		/// The mode as the editor now sets it.
		/// </summary>
		ReferencedNodeQuotingMode ToQuotingMode();
	}
}
