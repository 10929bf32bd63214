using System;
using System.Linq;

/// <summary>
/// The statement rules of a Vitis app's property rules (Rules\PropertyEngine\xilinx\app.prop):
/// "list(name)", "paths(name)" and "flags(name)" make a property of the app setting of that name,
/// its value split at semicolons, at semicolons as paths, or at spaces. The app is the one the
/// properties are made for (the statement name of their backtrace).
/// </summary>
internal class VitisAppSettingRule : IStatementRewriter<ProjectItem, ProjectItem.Factory>
{
	readonly ProjectItem.ItemKind _Kind;

	public string Label { get; }

	public VitisAppSettingRule(string label, ProjectItem.ItemKind kind)
	{
		Label = label;
		_Kind = kind;
	}

	public VariableModel.IVariableSource Rewrite(IStatementFactory<ProjectItem, ProjectItem.Factory> factory, BuildLog2 log, CommandArguments arguments, IRewriteLogger logger, bool flag)
	{
		string setting = arguments.Values?.FirstOrDefault()?.Trim();
		if (string.IsNullOrEmpty(setting))
			throw new Exception(Label + "() needs the name of an app setting");
		string app = logger.Statement.Backtrace.StatementName ?? throw new Exception("The properties of " + setting + " are not made for an app");
		return factory.CreateStatement(app).InsertStatement2(InsertPosition.After, null, new ProjectItem.Factory { Name = setting, Kind = _Kind }, out int _);
	}

	/// <summary>
	/// The table of the three rules, as the app properties are made through it.
	/// </summary>
	public static StatementRouter<ProjectItem, ProjectItem.Factory> CreateRouter()
	{
		var router = new StatementRouter<ProjectItem, ProjectItem.Factory>(null);
		router.Register(new VitisAppSettingRule("list", ProjectItem.ItemKind.List));
		router.Register(new VitisAppSettingRule("paths", ProjectItem.ItemKind.PathList));
		router.Register(new VitisAppSettingRule("flags", ProjectItem.ItemKind.SpaceList));
		return router;
	}
}
