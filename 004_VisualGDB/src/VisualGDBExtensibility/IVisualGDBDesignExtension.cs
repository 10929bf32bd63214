using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// The design-time part of a project extension (the project's ProjectExtension), made for a
	/// loaded project configuration.
	/// </summary>
	public interface IVisualGDBDesignExtension
	{
		/// <summary>
		/// Null when the extension adds no shortcuts.
		/// </summary>
		IEnumerable<IVisualGDBCustomShortcut> CustomShortcuts { get; }
	}
}
