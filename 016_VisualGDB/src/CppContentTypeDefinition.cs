using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

/// <summary>
/// The editor content type that the C/C++ MEF providers (quick info, peek, navigation, completion,
/// suggested actions, rename highlighting) ask for: the content type of the buffers bound to the
/// C/C++ language service, named as that service (CppLanguageServiceObject.Name), on top of code.
/// </summary>
internal static class CppContentTypeDefinition
{
	[Export]
	[Name("C/C++ (VisualGDB)")]
	[BaseDefinition("code")]
	internal static ContentTypeDefinition CppContentType;
}
