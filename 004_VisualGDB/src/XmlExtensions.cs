/*
 * Wraps XPath selection on XmlNode so callers get only XmlElement results: nodes of other kinds
 * matched by the expression are filtered out, or become null in the single-node form.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

public static class XmlExtensions
{
	public static IEnumerable<XmlElement> SelectElements(this XmlNode node, string xpath)
	{
		return node.SelectNodes(xpath).OfType<XmlElement>();
	}
	public static IEnumerable<XmlElement> SelectElementsNs(this XmlNode node, string xpath, XmlNamespaceManager manager)
	{
		return node.SelectNodes(xpath, manager).OfType<XmlElement>();
	}

	public static XmlElement SelectElement(this XmlNode node, string xpath)
	{
		return node.SelectSingleNode(xpath) as XmlElement;
	}

	public static bool TryGetAttribute(this XmlElement element, string name, out string value) 
	{
		// GetAttribute yields an empty string for a missing attribute, so absent and empty values
		// both return false.
		value = element.GetAttribute(name);
		return !value.IsNullOrEmpty();
	}
}
