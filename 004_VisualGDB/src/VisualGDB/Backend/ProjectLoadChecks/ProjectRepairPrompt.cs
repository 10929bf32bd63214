using System;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.ProjectLoadChecks
{
	/// <summary>
	/// What a project-load check shows for a problem it found: an icon and a message, with the
	/// answers the user can give (none, a choice of options, or a button that opens a dialog). The
	/// answer is handed to the prompt's RepairPromptBase.ApplyResolution.
	/// </summary>
	public abstract class ProjectRepairPrompt
	{
		public readonly ProjectRepairPromptIcon Icon;

		public readonly string Text;

		protected ProjectRepairPrompt(ProjectRepairPromptIcon icon, string text)
		{
			Icon = icon;
			Text = text;
		}

		/// <summary>
		/// One answer of an Alternative prompt; its ToString() is the text shown for it.
		/// </summary>
		public interface IOption
		{
		}

		/// <summary>
		/// A message only; there is nothing to choose.
		/// </summary>
		public class Simple : ProjectRepairPrompt
		{
			public Simple(ProjectRepairPromptIcon icon, string text)
				: base(icon, text)
			{
			}
		}

		/// <summary>
		/// A message with a choice of answers; the chosen option is passed to ApplyResolution.
		/// </summary>
		public class Alternative : ProjectRepairPrompt
		{
			public readonly IOption[] Options;

			public Alternative(ProjectRepairPromptIcon icon, string text, IOption[] options)
				: base(icon, text)
			{
				Options = options;
			}

			/// <summary>
			/// A yes/no choice: the answers are YesNoOption values true and false.
			/// </summary>
			public Alternative(ProjectRepairPromptIcon icon, string text, string yesAction, string noAction)
				: this(icon, text, YesNoOption.CreateOptions(yesAction, noAction))
			{
			}
		}

		/// <summary>
		/// A message with a button that runs an action (usually a dialog); what the action returns
		/// is passed to ApplyResolution, and null means the user cancelled.
		/// </summary>
		public class ModalAction : ProjectRepairPrompt
		{
			public readonly string ButtonText;

			readonly Func<ModalActionContext, object> _Action;

			public ModalAction(ProjectRepairPromptIcon icon, string text, Func<ModalActionContext, object> action, string buttonText)
				: base(icon, text)
			{
				_Action = action;
				ButtonText = buttonText;
			}

			public object Run(ModalActionContext context) => _Action(context);
		}

		/// <summary>
		/// What the prompt's host passes to a ModalAction: the build host the user picked instead of
		/// the project's one, if any.
		/// </summary>
		public class ModalActionContext
		{
			public RemoteHostSettings SubstitutedHost;

			public void SubstituteHost(ref RemoteHostSettings host)
			{
				if (SubstitutedHost != null)
					host = SubstitutedHost;
			}
		}
	}
}
