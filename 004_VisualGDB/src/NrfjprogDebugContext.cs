/*
 * Names the nrfjprog external programming option and tells the user where to set the tool's
 * location.
 */
using BSPEngine;

internal class NrfjprogDebugContext : IExternallyProgrammableProjectDebugContext, IAdvancedProjectDebugContext
{
	public string ExternalProgrammingOptionName
	{
		get { return "Nordic nrfjprog"; }
	}

	public string ExternalProgrammingOptionHint
	{
		get { return "Use Tools->Options->VisualGDB->General->Tools to specify nrfjprog location"; }
	}
}
