/*
 * Disposable scope for editing project settings. Analyzer settings arrive by ref in the handler,
 * so edits or reassignment there update the caller's value.
 */
using System;
using CppProjectEngine.Interfaces;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IEditableCodeSenseProjectSettings : IDisposable
	{
		void AddCodingAssistanceOnlyFlags(string flags);
		void EditCodeAnalyzerSettings(EditCodeAnalyzerSettingsHandler action);
		void EditHeaderDiscoverySettings (Action<HeaderDiscoverySettings> action);
	}
	public delegate void EditCodeAnalyzerSettingsHandler(ref CppEngine.CodeAnalyzerSettings settings);
}
