/*
 * A language service that can supply its own suggestion presenter factory and bind
 * SessionParameters to persistent settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface ISuggestionLanguageService : ILanguageService, IDisposable, ILanguageHost
{
	IPresenterFactory CustomSuggestionPresenterFactory { get; }
	void BindSessionParametersToPersistentSettings(SessionParameters a);
}
