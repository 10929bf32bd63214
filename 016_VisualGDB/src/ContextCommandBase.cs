using System;
using VisualGDB.VSPackage;

/// <summary>
/// A command of a context menu (project, file or editor). Before the menu shows it, IsVisible
/// is asked with the object under the selection; Execute gets the same object. When ContextId names a UI
/// context, the command shows only while that context is active.
/// </summary>
internal abstract class ContextCommandBase : CommandBase2
{
	public readonly Guid ContextId;
	protected readonly VisualGDBPackageCommon Package;

	protected ContextCommandBase(VisualGDBPackageCommon package, Enum id, string contextGuid = null)
		: base(id, contextGuid)
	{
		Package = package;
		ContextId = ContextGuid;
	}

	protected abstract bool IsVisible(object contextObj, ref bool enabled);

	/// <summary>
	/// A context command that adds no action of its own does nothing when run.
	/// </summary>
	public virtual void Execute(object obj)
	{
	}

	private object GetContextObject() => Package.CommandManager?.GetCurrentSelectionObject();

	protected override bool UpdateState()
	{
		bool enabled = true;
		bool visible = IsVisible(GetContextObject(), ref enabled);
		Enabled = enabled;
		return visible;
	}

	protected override void Invoke() => Execute(GetContextObject());
}
