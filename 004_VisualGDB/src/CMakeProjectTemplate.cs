/// <summary>
/// Builds a template catalog from a parsed id and the host's CMake template folder.
/// </summary>
class CMakeProjectTemplate : ITemplateCatalog
{
    public CMakeProjectTemplate(string templateId) : base(ITemplateCatalog.ParseTemplateId(templateId), AppHost.GetHelperFilePath("ProjectTemplates/CMake"))
	{
	}    
}
