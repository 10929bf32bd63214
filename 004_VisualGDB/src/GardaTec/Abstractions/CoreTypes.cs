/*
 * Plain data carriers and marker attributes for project and outline tooling. Two draggable items
 * each turn into an OutlineScope: one builds it from a file path, the other hands back a scope it
 * was given. NewProjectRequest and ImportableLocationSummary describe a project to create or
 * import. The two attributes tag project wizards and the debug-session activation reason.
 */
using ZalmeZa.Documents;
using ZalmeZa.GUI;
using MeldeTia.Tools;
using MeldeTia.Abstractions;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Abstractions
{
	public class DraggableFileItem : IDraggableItemProducingOutlineScope
	{
		public DraggableFileItem(DocumentPath path)
		{
			Path = path;
		}

		public DocumentPath Path { get; }
		public OutlineScope ProduceScope()
		{
			return new OutlineScope(Path, null);
		}
	}

	public class DraggableOutlineItem : IDraggableItemProducingOutlineScope
	{
		public DraggableOutlineItem(OutlineScope scope)
		{
			Scope = scope;
		}

		public OutlineScope Scope { get; }
		public OutlineScope ProduceScope() => Scope;
	}

	public struct NewProjectRequest
	{
		public readonly DocumentPath Location;
		public readonly string FinalName;

		public readonly bool IsImport;
		/// <summary>
		/// The constructor leaves this null. Only code in the same assembly can set it, because the
		/// setter is internal.
		/// </summary>
		public ImportableLocationSummary ImportedLocationSummary { get; internal set; }

		public NewProjectRequest(DocumentPath location, string finalName, bool isImport = false)
		{
			Location = location;
			FinalName = finalName;
			IsImport = isImport;
			ImportedLocationSummary = null;
		}
	}

	public class ImportableLocationSummary
	{
		public readonly string ProjectName, ProjectExtension;
		public readonly int ProbingScore;

		public ImportableLocationSummary(string projectName, string projectExtension, int probingScore)
		{
			ProjectName = projectName;
			ProjectExtension = projectExtension;
			ProbingScore = probingScore;
		}
	}

	public class ProjectWizardConstructionContext
	{
	}

	public class VisibleProjectWizardAttribute : WizardAttributeBase
	{
		/// <summary>
		/// Registers the wizard under the given id. The base attribute ties it to
		/// ProjectWizardConstructionContext and the IProjectWizard interface.
		/// </summary>
		public VisibleProjectWizardAttribute(string id) : base(id, typeof(ProjectWizardConstructionContext), typeof(IProjectWizard))
		{
		}
	}

	public class DebugSessionStartingAttribute : ActivationReasonAttribute
	{
		public const string Text = "Debug Session Starting";
		/// <summary>
		/// The flags default to ImplicitByDefault. The reason text passed to the base is always the
		/// Text constant.
		/// </summary>
		public DebugSessionStartingAttribute(ActivationReasonFlags flags = ActivationReasonFlags.ImplicitByDefault) : base(Text, flags)
		{
		}
	}
}
