/*
 * Builds paths to the Android project template folders under ProjectTemplates\Android beside the
 * running assembly. Each template property appends a fixed subfolder name to TemplatesRoot with a
 * backslash. Every path is recomputed from the assembly location on each read.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

class AndroidTemplatePaths : ITemplateCatalog
{
	public static string TemplatesRoot
	{
		get
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"ProjectTemplates\Android");
		}
	}

	public static string DefaultTemplate
	{
		get
		{
			return TemplatesRoot + @"\default";
		}
	}

	public static string LibraryTemplate
	{
		get
		{
			return TemplatesRoot + @"\library";
		}
	}

	public static string ExecutableTemplate
	{
		get
		{
			return TemplatesRoot + @"\executable";
		}
	}

	public static string TestAppTemplate
	{
		get
		{
			return TemplatesRoot + @"\TestApp";
		}
	}

	public static string TestExeTemplate
	{
		get
		{
			return TemplatesRoot + @"\TestExe";
		}
	}

	public static string GradleTemplate
	{
		get
		{
			return TemplatesRoot + @"\gradle";
		}
	}

	public AndroidTemplatePaths(Dictionary<string, string> dictionary) : base(dictionary)
    { }

}
