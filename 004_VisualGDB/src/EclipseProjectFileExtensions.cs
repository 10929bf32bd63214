using System.Linq;
using System.Xml;
using VisualGDB.Backend;

/// <summary>
/// Edits the linked resources of an Eclipse project file (the .project of a Vitis app): the files
/// from outside the app's directory that the app builds, each under a name inside the app
/// (projectDescription/linkedResources/link with name, type and location).
/// </summary>
public static class EclipseProjectFileExtensions
{
	static XmlElement FindLink(XmlDocument doc, string name) => doc.SelectNodes("/projectDescription/linkedResources/link").OfType<XmlElement>().FirstOrDefault(l => l["name"]?.InnerText == name);

	public static void AddResource(string projectFile, EclipseResource resource)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var root = doc.DocumentElement;
		var links = root["linkedResources"] ?? (XmlElement)root.AppendChild(doc.CreateElement("linkedResources"));
		var link = FindLink(doc, resource.Name);
		if (link == null)
			link = (XmlElement)links.AppendChild(doc.CreateElement("link"));
		else
			link.RemoveAll();
		link.AppendChild(doc.CreateElement("name")).InnerText = resource.Name;
		link.AppendChild(doc.CreateElement("type")).InnerText = resource.Type ?? "1";
		link.AppendChild(doc.CreateElement("location")).InnerText = resource.RelativePath;
		doc.Save(projectFile);
	}

	/// <summary>
	/// Gives the linked resource another name, or removes it when newName is null; nothing changes
	/// when the file links no resource of that name.
	/// </summary>
	public static void RenameOrDeleteResource(string projectFile, string name, string newName)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var link = FindLink(doc, name);
		if (link == null)
			return;
		if (newName == null)
			link.ParentNode.RemoveChild(link);
		else
			link["name"].InnerText = newName;
		doc.Save(projectFile);
	}
}
