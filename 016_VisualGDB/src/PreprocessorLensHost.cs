/*
 * Hosts a PreprocessorLensControl and applies the active C++ language service theme to it,
 * ignoring any failure.
 */
using CppLanguageService;
using CppProjectEngine.GUI.Legacy;

public class PreprocessorLensHost : ControlHost<PreprocessorLensControl>
{
	public PreprocessorLensHost()
	{
		try
		{
			base.HostedControl.ApplyTheme(CppLanguageServiceObject.ActiveService?.InnerService);
		}
		catch
		{
		}
	}
}
