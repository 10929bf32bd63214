using System;

namespace VisualGDB.Wizard.Common
{
	/// <summary>
	/// Additional options of a new-project wizard.
	/// </summary>
	[Flags]
	public enum ProjectWizardOptions
	{
		None = 0,
	}
}
