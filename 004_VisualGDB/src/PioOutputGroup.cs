using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What a Pico SDK target keeps of the pico_generate_pio_header targets attached to it
/// (ProjectTarget.ExternalOwner): those targets, and the header generators they stand for, whose
/// headers become the target's generated sources.
/// </summary>
class PioOutputGroup : ProjectModel2.ItemData
{
	public readonly List<ProjectModel2.ProjectTarget> HeaderTargets = new List<ProjectModel2.ProjectTarget>();

	public PioHeaderGenerator[] Headers => HeaderTargets.Select(t => t.ExternalOwner as PioHeaderGenerator).Where(h => h != null).ToArray();
}
