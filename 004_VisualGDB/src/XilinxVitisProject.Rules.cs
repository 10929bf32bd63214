using System.Collections.Generic;

/// <summary>
/// The Vitis project as the context of its app property pages (VitisItemCommands): the rule
/// files are read from the installation's rules, the files and errors found in them go to the log.
/// </summary>
partial class XilinxVitisProject : IResolverContext
{
	string IResolverContext.ReadText(string path) => AppHost.LoadRules(path);

	void IResolverContext.AddDependency(IEnumerable<InputSource> sources)
	{
		foreach (var source in sources ?? new InputSource[0])
		{
			if (source.Name != null)
				Diagnostics2.Log.Info("Property pages of " + ProjectFilePath + " use the rules of " + source.Name);
		}
	}

	void IResolverContext.AddSettings(IEnumerable<ParserSetting> errors)
	{
		foreach (var error in errors ?? new ParserSetting[0])
			Diagnostics2.Log.Error(error, "invalid property rule in " + error.BackTrace);
	}
}
