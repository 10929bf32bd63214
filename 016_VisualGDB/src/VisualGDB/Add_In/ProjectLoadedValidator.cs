using System;
using System.Collections.Generic;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// The project-load checks of one loaded project (AddIn.RunLoadTimeChecks): Run() runs the checks
	/// that the plug-in of the project's subsystem names for its settings
	/// (ISettingsResolver.ResolveSettings) against the project's context, and each problem that a
	/// check binds goes to the batch (ValidationBatch) that the add-in presents when loading has ended. DteProjectValidator is a
	/// project of the IDE's own kind, ProjectModelValidator a project that the package's own project node loads.
	/// </summary>
	internal abstract class ProjectLoadedValidator : IDataSourceContext, IDisposable
	{
		readonly ValidationBatch _Batch;
		readonly Dictionary<Type, DataSourceItem> _Items = new Dictionary<Type, DataSourceItem>();
		bool _Bound;

		/// <summary>
		/// The context that this object made for the project (and so disposes of).
		/// </summary>
		protected PathSegments OwnedProject;

		protected ProjectLoadedValidator(ValidationBatch batch)
		{
			_Batch = batch;
		}

		public abstract BuildTarget3 Source { get; }

		public abstract PathSegments Project { get; }

		public abstract CMakeProjectModel Target { get; }

		public ProjectLoadCheckSettings Settings => new ProjectLoadCheckSettings(Project);

		/// <summary>
		/// Runs the checks; one that throws is logged, and the others still run.
		/// </summary>
		public void Run()
		{
			VisualGDBProjectSettings2 settings = Project?.ProjectSettings;
			ISettingsResolver plugin = settings == null ? null : ConfigurationLocator.Locate<ISettingsResolver>(settings.Project, false);
			if (plugin == null)
				return;

			foreach (IResolver2 check in plugin.ResolveSettings(settings) ?? new IResolver2[0])
			{
				try
				{
					check.Resolve(this);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "project-load check " + check.GetType().Name + " failed");
				}
			}
		}

		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None)
		{
			_Bound = true;
			_Batch.Add(new RepairContext { Project = Project, Source = Source }, kind, prompt, options);
		}

		/// <summary>
		/// The state object of the kind _Ty that the checks of this project share.
		/// </summary>
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new()
		{
			if (!_Items.TryGetValue(typeof(_Ty), out var item))
				_Items[typeof(_Ty)] = item = new _Ty();
			return (_Ty)item;
		}

		/// <summary>
		/// A context that problems were bound to stays with them for their repairs (the batch
		/// disposes of it once it presented them).
		/// </summary>
		public void Dispose()
		{
			if (OwnedProject == null)
				return;
			if (_Bound)
				_Batch.Own(OwnedProject);
			else
				OwnedProject.Dispose();
			OwnedProject = null;
		}

		/// <summary>
		/// A project of the IDE's own kind: its settings as it stores them, and the project file as
		/// the IDE holds it.
		/// </summary>
		public class DteProjectValidator : ProjectLoadedValidator
		{
			readonly BuildTarget3 _Source;
			readonly PathSegments _Project;

			public DteProjectValidator(IProjectInfo project, ValidationBatch batch) : base(batch)
			{
				_Source = new BuildTarget3(project.FullName, VCProjectAdapter.FromNativeProject(project.NativeProject));
				using (IVisualGDBPackageWrapper settings = project.OpenSettings(false))
				{
					if (settings?.ProjectSettings != null)
						OwnedProject = _Project = new PathSegments(settings.ProjectSettings, null, null, PathSegments.ContextKind.Default, default(ContextFlags), project as IDELevelProjectInfoForDebugging);
				}
			}

			public override BuildTarget3 Source => _Source;
			public override PathSegments Project => _Project;
			public override CMakeProjectModel Target => null;
		}

		/// <summary>
		/// A project that the package's project node loads: its model, and the model's context (or
		/// one made from its settings before the model has loaded its code model).
		/// </summary>
		public class ProjectModelValidator : ProjectLoadedValidator
		{
			readonly CMakeProjectModel _Target;
			readonly PathSegments _Project;

			public ProjectModelValidator(CMakeProjectModel project, ValidationBatch batch) : base(batch)
			{
				_Target = project;
				_Project = (project as BuildSystemBase)?.ProjectContext;
				if (_Project == null && project.ProjectSettings != null)
					OwnedProject = _Project = new PathSegments(project.ProjectSettings, null, null, PathSegments.ContextKind.Default, default(ContextFlags), project.GetDebuggingInfo());
			}

			public override BuildTarget3 Source => null;
			public override PathSegments Project => _Project;
			public override CMakeProjectModel Target => _Target;
		}
	}
}
