using VisualGDB.Common_GUI.WPF.Property_pages;

/// <summary>
/// What the IDE adds to the embedded debug subsystem (ServiceHost.Current): the Software Tracing
/// page, which the debug engine opens when a tracing session needs its settings.
/// </summary>
internal class IdeEmbeddedDebugExtensions : EmbeddedDebugExtensions
{
	internal override void AddPropertyPages(PropertyPageList pages)
	{
		pages.Add(new EmbeddedTracingPropertyPage.Stub());
	}
}
