/*
 * Looks up a component attribute: a non-empty value on the XML element wins, then the parent
 * bundle's attribute dictionary, otherwise the element's own attribute result.
 */
using System.Xml;
using MeldeTia.Tools;

public partial class PackageDescription
{
	#region Utils
	private string TryGetOptionFromCurrentComponent(XmlElement el, ComponentBundle parent, string attribute)
	{
		if (!string.IsNullOrEmpty(el.GetAttribute(attribute)))
			return el.GetAttribute(attribute);
		else if (parent != null)
			return parent.Attributes.Values?.GetOrDefault(attribute);
		else
			return el.GetAttribute(attribute);
	}

	#endregion
}
