/*
 * Event signature for IProjectChangeRequester.OneWayTransformRequested, carrying the requested
 * transform.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public delegate void OneWayTransformHandler(object sender, OneWayTransform transform);
}
