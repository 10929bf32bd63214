using System.IO;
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

			using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
			{
				// The settings types have no XML namespace, so they all land in one schema.
				foreach (XmlSchema schema in schemas)
					schema.Write(writer);
			}
		}
	}
}
