/*
 * Builds a template catalog from a parsed id and the kernel-module templates under a base
 * directory.
 */
using System.IO;

class KernelModuleTemplate : ITemplateCatalog
{
    public KernelModuleTemplate(string baseDirectory, string templateId) : base(ITemplateCatalog.ParseTemplateId(templateId), Path.Combine(baseDirectory, "Common/KernelModuleProjectTemplates"))
	{
	}
}
