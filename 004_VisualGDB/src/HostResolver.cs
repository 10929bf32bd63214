using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.Add_In;
using VisualGDB.Wizard.Toolchains;
using ZalmeZa.Commands;

/// <summary>
/// Helpers that settle which host and toolchain a saved setting stands for.
/// </summary>
static class HostResolver
{
	/// <summary>
	/// The host that the settings stand for: an alias is replaced by its target (an unknown alias
	/// throws), and a host of the Linux subsystem that names no distribution is the default one.
	/// </summary>
	public static RemoteHostSettings Resolve(RemoteHostSettings host)
	{
		var resolved = AppHost.ActionRunner.Stores.AliasStore.MakeCopy(host, true);
		if (resolved?.Transport == TransportType.LinuxSubsystem && string.IsNullOrEmpty(resolved.HostName))
			resolved.HostName = AppHost.WslDistributions.GetDefault().Name;
		return resolved;
	}

	/// <summary>
	/// The host as an MSBuild project names it in its RemoteBuildHost property (Id): a distribution
	/// of the Linux subsystem by its name (as the test framework paths that BspManager writes are
	/// chosen by it), any other host as user@host.
	/// </summary>
	public static HostDescription Describe(RemoteHostSettings host)
	{
		var resolved = Resolve(host);
		return new HostDescription { Id = resolved.Transport == TransportType.LinuxSubsystem ? resolved.HostName : resolved.ToString() };
	}

	public class HostDescription
	{
		public string Id;
	}

	/// <summary>
	/// A Quick Debug preset for this machine that names its toolchain by ID alone would follow
	/// whichever version of it is installed; the version found now is written into the settings,
	/// so that the preset keeps debugging with it. True when the settings were changed that way
	/// and need to be saved.
	/// </summary>
	public static bool RequiresPresetSave(ProgramQuickDebugSettings settings)
	{
		if (RemoteHostSettings.IsValid(settings.RemoteHost) || string.IsNullOrEmpty(settings.ToolchainID.ID) || !string.IsNullOrEmpty(settings.ToolchainID.Version))
			return false;

		var toolchain = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(settings.RemoteHost, null, settings.ToolchainID, default(ToolchainType), ContextFlags.Default);
		string version = toolchain?.Key.Version;
		if (string.IsNullOrEmpty(version))
			return false;

		settings.ToolchainID = new ToolchainKey(settings.ToolchainID.ID, version);
		return true;
	}

	/// <summary>
	/// Toolchains installed as packages come in versions that share one ID, so they are told apart
	/// by the version too; any other ID (a toolchain the user described, a default one) names a
	/// single toolchain whatever its version says.
	/// </summary>
	public static bool IsVersionAgnosticID(string id)
	{
		return !AppHost.FrameworkCatalog.Toolchains.AllToolchains.Any(t => t.BSPToolchain != null && t.UniqueID == id);
	}

	/// <summary>
	/// Lets the user edit the name, location and tool paths of a toolchain definition in a dialog
	/// (the host that the toolchain runs on is named in its title). The ID stays as it is unless
	/// editID is set, since shared and project settings find the toolchain by it. False when the
	/// dialog is cancelled; the definition is then unchanged.
	/// </summary>
	public static bool EditToolchain(ToolchainDefinition definition, RemoteHostSettings host, bool editID)
	{
		var fields = typeof(ToolchainDefinition).GetFields(BindingFlags.Public | BindingFlags.Instance)
			.Where(f => f.FieldType == typeof(string) && (editID || f.Name != nameof(ToolchainDefinition.UniqueID)))
			.ToArray();

		using (var form = new Form { Text = "Edit toolchain on " + RemoteHostSettings.GetUserFriendlyComputerName(host), Width = 560, Height = 120 + 26 * fields.Length, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
		{
			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			var boxes = new TextBox[fields.Length];
			for (int i = 0; i < fields.Length; i++)
			{
				table.Controls.Add(new Label { Text = fields[i].Name, AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
				boxes[i] = new TextBox { Text = (string)fields[i].GetValue(definition) ?? "", Dock = DockStyle.Fill };
				table.Controls.Add(boxes[i], 1, i);
			}

			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			form.Controls.Add(table);
			form.Controls.Add(buttons);
			form.AcceptButton = ok;
			form.CancelButton = cancel;

			if (form.ShowDialog(TempFileCleaner.OwnerWindow) != DialogResult.OK)
				return false;

			// An emptied box clears the value.
			for (int i = 0; i < fields.Length; i++)
				fields[i].SetValue(definition, boxes[i].Text == "" ? null : boxes[i].Text);
			return true;
		}
	}
}
