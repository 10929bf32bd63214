using System;
using System.Linq;
using System.Security;

internal partial class PathSegments
{
	/// <summary>
	/// Plug-in code is loaded only into a build signed with the product's own key; any other
	/// build throws here.
	/// </summary>
	public static void EnsureOfficialVisualGDBBuild()
	{
		byte[] key = typeof(PathSegments).Assembly.GetName().GetPublicKey();
		string keyText = key == null ? "" : string.Concat(key.Select(b => b.ToString("x2")));
		if (!string.Equals(keyText, BuildInfo.StrongNameKey, StringComparison.OrdinalIgnoreCase))
			throw new SecurityException("This is not an official build: plug-ins cannot be loaded");
	}

	/// <summary>
	/// Custom action lists (the project's custom shortcuts and actions) run only with the Custom
	/// edition, the same that ShortcutList requires for extension shortcuts; without it this throws.
	/// </summary>
	public void EnsureCustomEdition()
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			throw new Exception("Custom actions require the Custom edition or higher");
	}
}
