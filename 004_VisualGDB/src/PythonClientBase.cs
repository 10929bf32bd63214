using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;

public abstract partial class PythonClientBase
{
	public class EspIdfPythonClient : PythonClientBase
	{
		/// <summary>
		/// Any SDK type without a case here, including a null type, maps to ESPIDF.
		/// </summary>
		private static PythonClientType GetClientType(IDFCheckoutDatabase.SDKType type)
		{
			switch (type)
			{
				case IDFCheckoutDatabase.SDKType.ESPADF:
					return PythonClientType.ESPADF;
				case IDFCheckoutDatabase.SDKType.RTOS_SDK:
					return PythonClientType.ESP8266RTOS;
				default:
					return PythonClientType.ESPIDF;
			}
		}

		public override string PythonLocation
		{
			get { return AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForESPIDF; }
			set { AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForESPIDF = value; }
		}

		public EspIdfPythonClient(IDFCheckoutDatabase.SDKType? type, string version)
			: base(GetClientType(type.GetValueOrDefault(IDFCheckoutDatabase.SDKType.ESPIDF)), version)
		{
		}

		public EspIdfPythonClient(IDFCheckoutDatabase.IDFCheckout checkout)
			: this(checkout?.Type, GetVersionNumber(checkout?.Version))
		{
		}

		/// <summary>
		/// This keeps the text after the last '/' and drops a leading 'v'. For example,
		/// "release/v4.4" gives "4.4", and "v5.0" gives "5.0".
		/// </summary>
		private static string GetVersionNumber(string version)
		{
			if (version == null)
				return null;

			string result = StringUtilities.GetAfterLast(version, '/', version);
			if (result.StartsWith("v"))
				result = result.Substring(1);
			return result;
		}
	}

	public class ManualPythonClient : PythonClientBase
	{
		readonly string m_Location;
		readonly string m_InstallDirectory;

		public ManualPythonClient(string location, string installDirectory) : base(PythonClientType.Manual, null)
		{
			m_Location = location;
			m_InstallDirectory = installDirectory;
		}

		internal override void ApplyState(SettingsContext context, bool value)
		{
			base.ApplyState(context, value);
		}

		/// <summary>
		/// This returns null, not false, when python.exe is not found, so the result is either true
		/// or unknown.
		/// </summary>
		public bool? IsInstalled()
		{
			if (InstallDirectory != null && File.Exists(Path.Combine(InstallDirectory, "Scripts/python.exe")))
				return true;
			return null;
		}

		public override string Location
		{
			get { return m_Location; }
			// Assignments are ignored, so the location given to the constructor always stays in
			// effect.
			set { }
		}

		public string InstallDirectory
		{
			get { return m_InstallDirectory; }
		}
	}
}
