using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The configuration that a one-way transform changes.
	/// </summary>
	public class TransformContext
	{
		public IVCConfiguration Configuration;
	}
}
