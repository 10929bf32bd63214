using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// Colors of enum-typed tokens (e.g. of highlighted text).
	/// </summary>
	public interface IEnumColorManager
	{
		/// <summary>
		/// Changes each time the colors may have changed, so that users of cached brushes know
		/// when to look them up again.
		/// </summary>
		int Generation { get; }

		/// <summary>
		/// Returns null when the token's enum is not registered or its value has no color.
		/// </summary>
		Color? GetTokenColor(object token);
	}
}
