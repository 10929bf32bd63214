using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace VisualGDB.Builder
{
	/// <summary>
	/// Writes the XML schema of the project settings files (.vgdbsettings), with every subsystem
	/// settings type that the files can hold (/dumpsettings:).
	/// </summary>
	public static class SettingsDumper
	{
		public static void DumpSettingsSchema(string fileName)
		{
			var importer = new XmlReflectionImporter();
			foreach (var type in VisualGDBProjectSettings2.SerializationTypes)
				importer.IncludeType(type);

			var schemas = new XmlSchemas();
			var exporter = new XmlSchemaExporter(schemas);
			exporter.ExportTypeMapping(importer.ImportTypeMapping(typeof(VisualGDBProjectSettings2)));

			// The settings types have no XML namespace, so they all land in one schema, which goes to
			// the given file. A schema of another namespace (the serializer's own types, such as
			// guid) goes beside it, as "<name>.1.xsd" and so on, where the import points.
			XmlSchema main = null;
			var others = new List<XmlSchema>();
			foreach (XmlSchema schema in schemas)
			{
				if (string.IsNullOrEmpty(schema.TargetNamespace) && main == null)
					main = schema;
				else
					others.Add(schema);
			}

			string baseName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), Path.GetFileNameWithoutExtension(fileName));
			for (int i = 0; i < others.Count; i++)
			{
				string otherFile = baseName + "." + (i + 1) + ".xsd";
				foreach (var import in main.Includes.OfType<XmlSchemaImport>().Where(imp => imp.Namespace == others[i].TargetNamespace))
					import.SchemaLocation = Path.GetFileName(otherFile);
				Write(others[i], otherFile);
			}
			Write(main, fileName);
		}

		static void Write(XmlSchema schema, string fileName)
		{
			using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
				schema.Write(writer);
		}
	}
}
