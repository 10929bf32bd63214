using System;

namespace GardaTec.Abstractions
{
	/// <summary>
	/// A wizard that creates (or imports) a project: how it is listed, and its run, which asks the
	/// user through the host and adds the new project to the solution.
	/// </summary>
	public interface IProjectWizard
	{
		string Name { get; }
		Enum Icon { get; }
		string DefaultProjectName { get; }

		void Run(IProjectWizardHost host, NewProjectRequest request);
	}
}
