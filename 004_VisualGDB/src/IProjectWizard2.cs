/*
 * Creates and finds project targets by name, sets keyed boolean options and exposes its host.
 */
using System.Collections.Generic;
using GardaTec.Abstractions;

public interface IProjectWizard2
{
	BuildTarget3 CreateProject(string name, string directory, PlaceholderType2 type);
	void SetOptions(string key, Dictionary<string, bool> options);
	BuildTarget3 FindProject(string name);
	bool HasAnyMatch(string value, IEnumerable<string> candidates);
	/// <summary>
	/// When no argument is passed, the argument defaults to null.
	/// </summary>
	void Initialize(string argument = null);
	IProjectWizardHost GetHost();
}
