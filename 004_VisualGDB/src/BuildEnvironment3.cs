using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;

/// <summary>
/// The environment in which an SDK's projects build: environment variables, directories to put
/// before PATH, the CMake cache variables and executable, and the Python environment the SDK's
/// scripts run in.
/// </summary>
public class BuildEnvironment3
{
	public readonly ModifiedEnvirionment Variables = new ModifiedEnvirionment();
	public readonly ModifiedEnvirionment AdditionalParameters = new ModifiedEnvirionment();
	public readonly List<string> AdditionalPaths = new List<string>();
	public string PythonEnvironmentPath;
	/// <summary>
	/// The CMake executable to configure with; null takes the one on PATH.
	/// </summary>
	public string CMake;

	/// <summary>
	/// The variables, then PATH with the additional directories before the inherited value.
	/// </summary>
	public ModifiedEnvirionment.Record[] EffectiveRecords
	{
		get
		{
			var records = Variables.Records.ToList();
			if (AdditionalPaths.Count > 0)
				records.Add(new ModifiedEnvirionment.Record("PATH", string.Join(Path.PathSeparator.ToString(), AdditionalPaths) + Path.PathSeparator + "%PATH%"));
			return records.ToArray();
		}
	}
}
