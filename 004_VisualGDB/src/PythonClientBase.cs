/*
 * Maps an IDF checkout's SDK type and version string to a Python client subsystem, and keeps its
 * Python location in the ESP-IDF Python location tool setting.
 */
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;

public abstract partial class PythonClientSubsystem
{
	public class IdfCheckoutSource : PythonClientSubsystem
	{
		private static PythonClientType GetClientType(IDFCheckoutDatabase.SDKType type)
		{
			switch (type)
			{
				case IDFCheckoutDatabase.SDKType.ESPADF:
					return PythonClientType.ESPADF;
				case IDFCheckoutDatabase.SDKType.RTOS_SDK:
					return PythonClientType.ESP8266RTOS;
				// Any type other than ESP-ADF and RTOS SDK, plain ESP-IDF included, uses the
				// ESP-IDF client.
				default:
					return PythonClientType.ESPIDF;
			}
		}

		public override string PythonLocation
		{
			get { return AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForESPIDF; }
			set { AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForESPIDF = value; }
		}

		/// <summary>
		/// A null type is treated as ESP-IDF before the client type is chosen.
		/// </summary>
		public IdfCheckoutSource(IDFCheckoutDatabase.SDKType? type, string version)
			: base(GetClientType(type.GetValueOrDefault(IDFCheckoutDatabase.SDKType.ESPIDF)), version)
		{
		}

		/// <summary>
		/// A null checkout gives a null type and a null version, so the client becomes ESP-IDF with
		/// no version.
		/// </summary>
		public IdfCheckoutSource(IDFCheckoutDatabase.IDFCheckout checkout)
			: this(checkout?.Type, GetVersionNumber(checkout?.Version))
		{
		}

		private static string GetVersionNumber(string version)
		{
			if (version == null)
				return null;

			// Takes the text after the last '/', with the whole string passed as the fallback,
			// then drops one leading "v", so "release/v4.4" becomes "4.4".
			string result = KeyValueSplitter.AfterLast(version, '/', version);
			if (result.StartsWith("v"))
				result = result.Substring(1);
			return result;
		}
	}
}
