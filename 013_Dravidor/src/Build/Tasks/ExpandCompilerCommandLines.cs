/*
 * Computes a full compiler command line for each source item and stores it in that item's
 * ExpandedCommandLine metadata. ClCompile switch definitions are parsed once, each item is then
 * formatted with ';' separators, absolute local paths, no quoting and IAR switches converted to
 * clang form, and any extra options are appended. A failure on one item only produces a warning,
 * so the remaining items still get their command lines.
 */
using System;
using System.Linq;
using System.Web;
using System.Resources;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class ExpandCompilerCommandLines : SmartSwitchTask
	{
		/// <summary>
		/// Set only by the GNUToolchainSubtype setter and stays at the enum's default value when no
		/// name matches.
		/// </summary>
		VisualGDBTask.KnownToolchainSubtype _ToolchainSubtype;

		[Microsoft.Build.Framework.Required]
		public ITaskItem[] Sources { get; set; }
		[Microsoft.Build.Framework.Output]
		public ITaskItem[] ExpandedItems { get; set; }
		public string[] ExtraClangSenseOptions { get; set; } = null;
		public string VisualGDBSettingsFile { get; set; } = null;
		public string ProjectName { get; set; } = null;

		protected override string ToolName => "";

		string _GNUToolchainSubtype;
		public string GNUToolchainSubtype
		{
			get { return _GNUToolchainSubtype; }
			set {
				_GNUToolchainSubtype = value;
				// Compares each enum member name with value, ignoring case; FirstOrDefault yields
				// the enum's default value when nothing matches, including when value is null.
				_ToolchainSubtype = 
					(from t in Enum.GetValues(typeof(VisualGDBTask.KnownToolchainSubtype)).OfType<VisualGDBTask.KnownToolchainSubtype>()
					where StringComparer.InvariantCultureIgnoreCase.Compare(t.ToString(), value) == 0
					select t).FirstOrDefault();
			}
		}

		public override bool Execute()
		{
			try
			{
				SmartToolSwitch[] switches = ParseSwitchDefinitions("ClCompile");
				// The output is the same array as the input, so the metadata set below appears on
				// the returned items.
				ExpandedItems = Sources;

				string extraOptions = "";
				// Each extra option gets a leading ';' so the string can go straight after the
				// generated line, e.g. {"-a","-b"} becomes ";-a;-b".
				if(ExtraClangSenseOptions != null && ExtraClangSenseOptions.Length > 0)
					extraOptions = ";" + string.Join(";", ExtraClangSenseOptions);

				BuildHelper buildHelper = null;
				// A failure to construct the helper is swallowed and buildHelper stays null; the
				// using block accepts null, and BuildCommandLineForItem then receives null.
				try
				{
					buildHelper = new BuildHelper(VisualGDBSettingsFile, ProjectName, null, new BuildLogOutputAdapter(Log, MessageQueueingMode.None), MSBuildActionType.TrackSourceFiles, null);
				}
				catch
				{
				}
				using (buildHelper)
					foreach (var item in Sources)
					{
						try
						{
							item.SetMetadata("ExpandedCommandLine", BuildCommandLineForItem(buildHelper, switches, item, null, new FlagFormattingContext
							{
								BaseDirectory = Environment.CurrentDirectory,
								Separator = ";",
								MakeAbsoluteLocalPaths = true,
								DoNotInsertQuotesForPathsWithSpaces = true,
								ConvertIARSwitchesToClang = true
							}) + extraOptions);
						}
						catch(Exception ex)
						{
							// The item keeps no ExpandedCommandLine metadata; the exception is
							// both logged as a warning and stored with the item's path.
							Log.LogWarningFromException(ex);
							BuildHelper.StoreException(ex, "Failed to compute IntelliSense command line for " + item.ItemSpec);
						}
					}

				return true;
			}
			catch (Exception ex)
			{
				base.OutputException(ex, false);
				return false;
			}
		}
	}
}
