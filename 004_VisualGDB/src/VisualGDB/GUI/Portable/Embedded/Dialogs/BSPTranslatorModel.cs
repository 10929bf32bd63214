using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Services;

namespace VisualGDB.GUI.Portable.Embedded.Dialogs
{
	/// <summary>
	/// A smart configurator as the embedded wizard's device page lists it: one BSP translator (the
	/// translator of a vendor's device configuration tool), which the page runs for the selected
	/// toolchain and which makes the project's device.
	/// </summary>
	public class BSPTranslatorModel
	{
		public readonly BspEngine Translator;

		public BSPTranslatorModel(BspEngine translator)
		{
			Translator = translator ?? throw new ArgumentNullException(nameof(translator));
		}

		public string ID => Translator.ID;

		public override string ToString() => Translator.ID;

		/// <summary>
		/// One model for each of the translators, in their order; none for a null list.
		/// </summary>
		public static BSPTranslatorModel[] CreateList(IEnumerable<BspEngine> translators)
		{
			return (translators ?? Enumerable.Empty<BspEngine>()).Where(t => t != null).Select(t => new BSPTranslatorModel(t)).ToArray();
		}

		/// <summary>
		/// Why a translator cannot run: a vendor tool that it needs is missing or unusable. The
		/// device page shows it with a repair button and a link to the tool's help page.
		/// </summary>
		public class ToolError
		{
			public readonly string Message;

			/// <summary>
			/// The name of the tool's page in the configurator documentation.
			/// </summary>
			public readonly string HelpTopic;

			readonly Action<PortableGUIService> _Repair;

			public ToolError(string message, string helpTopic, Action<PortableGUIService> repair)
			{
				Message = message;
				HelpTopic = helpTopic;
				_Repair = repair;
			}

			/// <summary>
			/// Installs or locates the missing tool as the translator that reported it does; an
			/// error with no way to repair it is left as it is.
			/// </summary>
			public void Repair(PortableGUIService gui) => _Repair?.Invoke(gui);

			public override string ToString() => Message;
		}
	}
}
