// Host stand-in: the IDE text manager hook of the host program (which language service colours a
// document by its extension). This host keeps the registration so that the code runs; it does not
// hook the IDE's text manager.
using System;

public class TextManagerHook
{
	static readonly TextManagerHook _Instance = new TextManagerHook();

	public static TextManagerHook GetInstance() => _Instance;

	public Guid MakefileLanguageService { get; private set; }
	public Guid CMakeLanguageService { get; private set; }
	public Guid CppLanguageService { get; private set; }
	public string CppExtensions { get; private set; }
	public FilePathFilter CppFileFilter { get; private set; }

	public void Init(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Guid makefileService, Guid cmakeService, Guid cppService, string cppExtensions, FilePathFilter cppFileFilter)
	{
		MakefileLanguageService = makefileService;
		CMakeLanguageService = cmakeService;
		CppLanguageService = cppService;
		CppExtensions = cppExtensions;
		CppFileFilter = cppFileFilter;
	}
}
