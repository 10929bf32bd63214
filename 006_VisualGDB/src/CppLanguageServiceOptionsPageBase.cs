/*
 * Base for options pages that edit C++ language service settings: reading them starts the language
 * service host if one exists and throws when no service is active.
 */
using CppLanguageService;
using CppProjectEngine.Interfaces;
using System;

public abstract class CppLanguageServiceOptionsPageBase : ReflectionSettingsPage
{
	protected override IReflectableSettings ReflectableSettings
	{
		get
		{
			PackageServices.Instance.GetLanguageServiceHost()?.EnsureStarted();
			if (CppLanguageServiceObject.ActiveService == null)
				throw new Exception("CppLanguageService not active");
			return CppLanguageServiceObject.ActiveService.Settings;
		}
	}
}
