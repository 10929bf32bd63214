/*
 * Builds the in-memory model of a CMSIS pack from its .pdsc XML. Load takes the first .pdsc in a
 * directory and hands the document to the constructor. The constructor fills the Conditions
 * dictionary first, then links nested condition references, and then parses components, bundles
 * and APIs. That order matters because ParseCommon and ParseFileGroup look conditions up by id
 * while components are parsed. Problems in the XML are logged through Error, and parsing continues
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using BSPEngine;
using MeldeTia.Tools;

public partial class PackageDescription	// CMSIS package parser
{
	/// <summary>
	/// Attributes that make up a component's hierarchy, in this order; ParseCommon keeps the
	/// non-empty ones and names the component after the last of them.
	/// </summary>
	private readonly string [] DependencyCategories = new [] { "Cclass", "Cgroup", "Csub", VariantKey};

	/// <summary>
	/// Condition definitions keyed by id; a later &lt;condition&gt; with the same id replaces an
	/// earlier one.
	/// </summary>
	private Dictionary<string, ConditionDefinition> Conditions = new Dictionary<string, ConditionDefinition>();

	public List<ComponentBase> Components = new List<ComponentBase>();
	public List<ApiDefinition> Apis = new List<ApiDefinition>();

	public PackageDescription(BSPEngine.LoadedToolchain tc, string sourcePath, XmlDocument doc)
	{
		FullPath = Path.GetFullPath(sourcePath);
		string localAppData = Path.GetFullPath(tc.Directory);
		string appData = AppHost.LocalAppDataDirectory;

		// A package under the toolchain's parent directory gets a $$SYS:TOOLCHAIN_ROOT$$ path, one
		// under local app data a $$SYS:LOCALAPPDATA$$ path, and anything else keeps its absolute
		// path, all with forward slashes. The appended backslash stops a sibling folder with the
		// same name prefix, such as C:\ToolsX next to C:\Tools, from matching.
		if (FullPath.StartsWith(Path.GetDirectoryName(tc.Directory) + "\\", StringComparison.InvariantCultureIgnoreCase))
			PortableRoot = "$$SYS:TOOLCHAIN_ROOT$$/" + NativePath.GetRelativePath2(localAppData, FullPath, false).Replace('\\', '/');
		else if (FullPath.StartsWith(appData + "\\", StringComparison.InvariantCultureIgnoreCase))
			PortableRoot = "$$SYS:LOCALAPPDATA$$/" + NativePath.GetRelativePath2(appData, FullPath, false).Replace('\\', '/');
		else
			PortableRoot = FullPath.Replace('\\', '/');

		PackageName = XmlExtensions.SelectElement(doc, "package/name")?.InnerText;

		foreach (XmlElement el in XmlExtensions.SelectElements(doc, "package/conditions/condition"))
		{
			var value = ParseCondition(el);
			if (value != null)
				Conditions[value.Id] = value;
		}

		// References are linked in a second pass, after every condition is in the dictionary, so a
		// reference may name a condition that appears later in the file.
		foreach (var value in Conditions.Values)
			foreach (var child in value.Requirements.Concat(value.Alternatives).Concat(value.Exclusions))
				if (child is Condition2.ConditionReference cb)
					cb.Target = Conditions.GetOrDefault(cb.Name ?? "");

		// Only <component> and <bundle> children are handled; any other element name is skipped
		// without a message.
		foreach (XmlElement component in XmlExtensions.SelectElements(doc, "package/components/*"))
		{
			if (component.Name == "component")
				Components.Add(ParseComponent(component, null));
			else if (component.Name == "bundle")
			{
				var b = new ComponentBundle(this);
				// The bundle itself is parsed with no parent. Each child component then gets the
				// bundle as parent, so any Cclass, Cgroup or other C-attribute it lacks comes from
				// the bundle.
				ParseCommon(component, b, null);
				b.Name = component.GetAttribute("Cbundle");
				foreach (XmlElement cChild in XmlExtensions.SelectElements(component, "component"))
					b.Components.Add(ParseComponent(cChild, b));
				Components.Add(b);
			}
		}
		foreach (XmlElement api in XmlExtensions.SelectElements(doc, "package/apis/api"))
		{
			ApiDefinition api2 = ParseApiRelation(api);
			Apis.Add(api2);
		}
	}

	public static PackageDescription Load(BSPEngine.LoadedToolchain toolchain, string path)
	{
		if (!Directory.Exists(path))
			throw new Exception(path + " does not exist");

		// Several .pdsc files only cause a log message; the first name returned is the one loaded.
		var pdscFiles = Directory.GetFiles(path, "*.pdsc");
		if (pdscFiles.Length == 0)
			throw new Exception("No .pdsc files found in " + path);
		else if(pdscFiles.Length > 1)
			Diagnostics2.Log.Info($"Found {pdscFiles.Length} .pdsc files in {path}. Loading component list from {pdscFiles[0]}");
		var doc = new XmlDocument();
		// With XmlResolver set to null, the loader does not fetch external DTDs or entities that
		// the file refers to.
		doc.XmlResolver = null;
		doc.Load(pdscFiles[0]);
		// The directory, not the .pdsc file, becomes FullPath, which ResolvePath later compares
		// with a build's base path.
		return new PackageDescription(toolchain, path, doc);
	}


	public static PackageDescription LoadFrom(BSPEngine.LoadedBSP bsp) => Load(bsp.Toolchain, bsp.Directory);

	ConditionDefinition ParseCondition(XmlElement el)
	{
		// A condition without an id can't be referenced, so it is dropped and the constructor
		// skips the null.
		string id = el.GetAttribute("id");
		if(string.IsNullOrEmpty(id))
			return null;

		ConditionDefinition result = new ConditionDefinition { Id = id };

		foreach (XmlElement child in el.ChildNodes.OfType<XmlElement>())
		{
			if (child.Name == "description")
				result.Description2 = child.InnerText;
			else if (child.Name == "require")
			{
				var row = ParseAndRow(result.Id, child);
				if (row != null)
					result.Requirements.Add(row);
			}
			else if (child.Name == "accept" || child.Name == "deny")
			{
				var row = ParseAndRow(result.Id, child);
				if (row != null)
				{
					if(child.Name == "deny")
						result.Exclusions.Add(row);
					else
						result.Alternatives.Add(row);
				}
			}
			else
				Error("Unknown subcondition type: " + child.Name + " inside " + result.Id);
		}
		return result;
	}

	Condition2 ParseAndRow(string owner, XmlElement el)
	{
		// A row with a condition attribute is a pure reference to another condition; other
		// attributes on it only trigger the warning and are otherwise ignored.
		string ctx = el.GetAttribute("condition");
		if (!DataExtensions.IsNullOrEmpty(ctx))
		{
			if (el.Attributes.Count != 1)
				Error("Unexpected extra attributes for subcondition in " + owner);
			return new Condition2.ConditionReference { Name = ctx };
		}

		var attributes = new List<Condition2.CompoundCondition.AttributeCondition>();
		// Otherwise every attribute becomes one test. Names starting with C later become component
		// classifiers, the rest macro filters. Only values containing * or ? become patterns; all
		// others are compared exactly.
		foreach (XmlAttribute attr in el.Attributes)
		{
			var val = new Condition2.CompoundCondition.AttributeCondition { AttributeName = attr.Name, AttributeValue = attr.Value ?? "" };
			if (attr.Value.Contains("*") || attr.Value.Contains("?"))
			{
				try
				{
					// Dots are escaped before '*' becomes ".*", otherwise that dot would be
					// escaped too. For example, "IXVIRO32F4*" becomes "^IXVIRO32F4.*$", and '?' stands
					// for one character. If the Regex can't be built, the raw mask stays in
					// AttributeValue and is then compared exactly.
					val.Pattern = new Regex("^" + val.AttributeValue.Replace(".", "\\.").Replace("*", ".*").Replace("?", ".") + "$");
					val.AttributeValue = null;
				}
				catch
				{
					Error("Invalid subcondition mask for " + owner + ": " + attr.Value);
				}
			}
			attributes.Add(val);
		}
		return new Condition2.CompoundCondition(attributes);
	}

	/// <summary>
	/// Builds a component. When owner is a bundle, the component's attribute dictionary is
	/// completed with the bundle values it lacks, and the component's own values win. For example,
	/// bundle Cclass="Device" with component Cgroup="Startup" gives both keys.
	/// </summary>
	public SingleComponent ParseComponent(XmlElement source, ComponentBundle owner)
	{
		var result = new SingleComponent(this, owner);
		ParseCommon(source, result, owner);

		var ownerDict = owner?.Attributes.Values;
		if (ownerDict != null)
		{
			if (result.Attributes.Values == null)
				result.Attributes.Values = new Dictionary<string, string>();
			foreach (var kv in owner.Attributes.Values)
				if (!result.Attributes.Values.ContainsKey(kv.Key))
					result.Attributes.Values[kv.Key] = kv.Value;
		}

		if (XmlExtensions.TryGetAttribute(source, "isDefaultVariant", out string value) && value == "1")
			result.IsDefaultVariant = true;

		// A missing or non-numeric maxInstances leaves MaxInstances at 0.
		if(XmlExtensions.TryGetAttribute(source, "maxInstances", out value) && int.TryParse(value, out int val))
			result.MaxInstances = val;

		foreach (XmlElement child in source.ChildNodes.OfType<XmlElement>())
		{
			// description and doc were already read by ParseCommon, so they are skipped here.
			if (child.Name == "description" || child.Name == "doc")
				continue;
			else if (child.Name == "RTE_Components_h")
				result.RteComponentsHeader = child.InnerText;
			else if (child.Name == "files")
				ParseFileGroup(result.Files, child);
			else
				Error("Unexpected element in component definition for " + result.Name + ": " + child.Name);
		}
		return result;
	}

	/// <summary>
	/// Builds an &lt;api&gt; entry keyed by Cclass and Cgroup, where ComponentKey turns an empty
	/// group into null; files come from the &lt;files&gt; child, if there is one.
	/// </summary>
	ApiDefinition ParseApiRelation(XmlElement source)
	{
		XmlExtensions.TryGetAttribute(source, "Cclass", out string cclass);
		XmlExtensions.TryGetAttribute(source, "Cgroup", out string cgroup);
		var result = new ApiDefinition(this);
		result.Key = new ComponentKey(cclass, cgroup);
		if(XmlExtensions.TryGetAttribute(source, "exclusive", out string value) && value == "1")
			result.Exclusive = true;
		XmlExtensions.TryGetAttribute(source, "Capiversion", out result.Version2);

		var filesElement = XmlExtensions.SelectElement(source, "files");
		if (filesElement != null)
			ParseFileGroup(result.Files, filesElement);
		return result;
	}

	void ParseCommon(XmlElement source, ComponentBase dest, ComponentBundle parent)
	{
		// Example: Cclass="Device", Cgroup="Startup" and no Csub or Cvariant give Hierarchy
		// ["Device","Startup"] and Name "Startup". If none of them is set on the element or its
		// bundle, the placeholder "???" is used.
		var hierarchy = DependencyCategories.Select(c => TryGetOptionFromCurrentComponent(source, parent, c)).Where(e => !string.IsNullOrEmpty(e)).ToArray();
		if (hierarchy.Length == 0)
			hierarchy = new string[] { "???" };
		dest.Name = hierarchy.Last();
		dest.Hierarchy = hierarchy;

		// Only attributes whose names start with uppercase C are kept. So condition,
		// isDefaultVariant and maxInstances stay out of the dictionary, while Cclass and Cversion
		// go in.
		dest.Attributes = new ComponentAttributes(source.Attributes.OfType<XmlAttribute>().Where(a => a.Name.StartsWith("C")).Select(a => new KeyValuePair<string, string>(a.Name, a.Value)));
		if (XmlExtensions.TryGetAttribute(source, "Cversion", out string version))
			dest.Version = version;

		dest.Description = XmlExtensions.SelectElement(source, "description")?.InnerText;
		dest.URL = XmlExtensions.SelectElement(source, "doc")?.InnerText;

		// Conditions must already be filled here. An unknown id is logged, and TryGetValue leaves
		// Condition null.
		if (XmlExtensions.TryGetAttribute(source, "condition", out string condition) && !Conditions.TryGetValue(condition, out dest.Condition))
			Error("Unknown condition: " + condition);
	}

	void ParseFileGroup(FileSet dest, XmlElement source)
	{
		foreach (XmlElement file in XmlExtensions.SelectElements(source, "file"))
		{
			if (!XmlExtensions.TryGetAttribute(file, "category", out string category))
				continue;

			if (!XmlExtensions.TryGetAttribute(file, "name", out string path))
				continue;
			List<FileEntry> list = null;

			if (path.EndsWith("/"))
			{
				list = dest.LibraryFiles;
				path = path.TrimEnd('/');
			}
			else
			{
				if (category == "source")
					list = dest.SourceFiles;
				else if (category == "library")
					list = dest.SourceFiles;
				else if (category == "header")
					list = dest.HeaderFiles;
			}

			if (list == null)
				continue;

			var entry = new FileEntry { FileName = path };
			// attr is stored as Category, which IsTemplate and IsConfig test.
			XmlExtensions.TryGetAttribute(file, "attr", out entry.Category);
			XmlExtensions.TryGetAttribute(file, "select", out entry.Select);

			if (XmlExtensions.TryGetAttribute(file, "condition", out var cond))
			{
				// An unknown condition is logged, but the entry is still added with no condition.
				if (!Conditions.TryGetValue(cond, out entry.Condition))
					Error("Missing condition: " + cond);
			}

			list.Add(entry);

			//Ignore: config, doc, script, utility, 
			//Templates are specified with attr="template"
		}
	}

	#region Utils
	/// <summary>
	/// Problems are only logged together with the package location, never thrown, so one bad
	/// element does not stop the whole parse.
	/// </summary>
	private void Error(string v)
	{
		Diagnostics2.Log.Info(v + " (in " + PortableRoot + ")");
	}
	#endregion
}
