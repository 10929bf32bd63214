using System.Linq;
using BSPEngine;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// A toolchain choice on a wizard or property page: the toolchains of this machine that the
/// filter admits, and the one selected. The selection starts at the toolchain that the defaults
/// name, else at the one last saved (SaveToRegistry) for the same kind of toolchain and host, else
/// at the first one admitted.
/// </summary>
public class ToolchainSelectionController : ObservableBase
{
	const string RegistryKeyName = @"Wizards\LastToolchains";

	readonly ToolchainFilter _Filter;

	public ToolchainSelectionController(ToolchainFilter filter, ToolchainSelectionDefaults defaults)
	{
		_Filter = filter;
		Toolchains = AppHost.FrameworkCatalog.Toolchains.AllToolchains.Where(t => filter.Matches(t)).Cast<FullToolchainInfo>().ToArray();

		ToolchainKey? key = defaults.PreferredToolchain ?? LoadLastKey();
		if (key.HasValue)
			_SelectedToolchain = Toolchains.OfType<ManagedToolchain>().FirstOrDefault(t => t.UniqueID == key.Value.ID && (string.IsNullOrEmpty(key.Value.Version) || t.Key.Version == key.Value.Version));
		if (_SelectedToolchain == null)
			_SelectedToolchain = Toolchains.FirstOrDefault();
	}

	public FullToolchainInfo[] Toolchains { get; private set; }

	FullToolchainInfo _SelectedToolchain;
	public FullToolchainInfo SelectedToolchain
	{
		get => _SelectedToolchain;
		set
		{
			if (_SelectedToolchain == value)
				return;
			_SelectedToolchain = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Selects a toolchain that was made or found outside the list (such as the one a template
	/// names), adding it to the list when it is not there.
	/// </summary>
	public void SelectSpecificToolchain(FullToolchainInfo toolchain)
	{
		if (toolchain == null)
			return;
		if (!Toolchains.Contains(toolchain))
		{
			Toolchains = Toolchains.Concat(new[] { toolchain }).ToArray();
			OnPropertyChanged(nameof(Toolchains));
		}
		SelectedToolchain = toolchain;
	}

	/// <summary>
	/// Remembers the selected toolchain as the next default for the same kind of toolchain and host.
	/// </summary>
	public void SaveToRegistry()
	{
		if (!(SelectedToolchain is ManagedToolchain toolchain))
			return;
		using (var key = AppHost.OpenRegistryKey(RegistryKeyName, true))
		{
			key.SetValue(ValueName, toolchain.UniqueID);
			key.SetValue(ValueName + ".Version", toolchain.Key.Version ?? "");
		}
	}

	string ValueName => _Filter.ToolchainType + (RemoteHostSettings.IsValid(_Filter.RemoteHost) ? "@" + _Filter.RemoteHost.HostName : "");

	ToolchainKey? LoadLastKey()
	{
		using (var key = AppHost.OpenRegistryKey(RegistryKeyName, false))
		{
			if (!(key?.GetValue(ValueName) is string id) || id == "")
				return null;
			return new ToolchainKey(id, key.GetValue(ValueName + ".Version") as string);
		}
	}
}
