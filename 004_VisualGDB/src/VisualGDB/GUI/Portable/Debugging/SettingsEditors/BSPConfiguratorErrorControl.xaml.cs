/*
 * Shows an exception's full text where a debug-method settings editor would appear. It meets
 * ICustomDebugMethodConfigurator and ICustomSettingsTypeProvider with inert answers: it returns
 * itself as the control and type provider, has no configuration or settings types, ignores
 * SetConfiguration, never fixes stub errors and reports no validation error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Dravidor.GUI.Portable.Abstractions;

using Microsoft.Win32;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor;
using System.Windows.Media.TextFormatting;
using BSPEngine;

namespace VisualGDB.GUI.Portable.Debugging.SettingsEditors
{
	public partial class BSPConfiguratorErrorControl : UserControl, ICustomDebugMethodConfigurator, ICustomSettingsTypeProvider
	{
		public BSPConfiguratorErrorControl(Exception ex)
		{
			InitializeComponent();
			// Exception.ToString includes the type, message, inner exceptions and stack trace, so
			// the user sees all the details.
			txtDetails.Text = ex.ToString();
		}

		#region ICustomDebugMethodConfigurator Members

		public object Control
		{
			get { return this; }
		}

		public object Configuration
		{
			get { return null; }
		}

		public ICustomSettingsTypeProvider TypeProvider
		{
			get { return this; }
		}

		public bool SupportsLiveVariables
		{
			get { return false; }
		}

		public event EventHandler SettingsChanged;

		public Type[] SettingsObjectTypes
		{
			get { return new Type[0]; }
		}

		public void SetConfiguration(object configuration, KnownInterfaceInstance context)
		{
		}

		public bool TryFixSettingsFromStubError(IGDBStubInstance stub)
		{
			return false;
		}

		public string ValidateSettings()
		{
			return null;
		}

		#endregion
	}
}
