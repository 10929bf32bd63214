/*
 * Shows one target-link reference of a CMake target as a tree node and lets the user remove it
 * from the target_link_libraries() arguments. The node keeps the Reference it shows.
 * ConfigureDisplay only accepts an update for that same full path, and it switches to a unit-test
 * icon and caption when the referenced target looks like a unit test.
 */
using System;
using System.Linq;
using VisualGDB.CMakeClient;

class CMakeReferenceItem : ItemNodeBase, IEditableItem
{
	CMakeProjectInfo.Reference _Ref;

	public CMakeReferenceItem(ProjectHost project, CMakeProjectInfo.Reference r) : base(project, false) 
	{
		Mode = ProjectMode.Reference;
		UIDescription = r.Text;
		ImageId = CMakeImageIndex.Reference;
		this._Ref = r;
		// _Ref is assigned just above, so this first call always finds matching paths and fills in
		// the icon and caption.
		ConfigureDisplay(r);
	}

	/// <summary>
	/// Returns false for any cookie that is not a Reference with the same FullPath as the current
	/// one, and leaves the node unchanged then. A match replaces _Ref.
	/// </summary>
	public override bool ConfigureDisplay(object referenceCookie)
	{
		CMakeProjectInfo.Reference r = referenceCookie as CMakeProjectInfo.Reference;

		if (r != null)
		{
			if (r.FullPath == _Ref?.FullPath)
			{
				if (ProjectHost.LooksLikeUnitTest(r.ReferencedTarget))
				{
					ImageId = CMakeImageIndex.UnitTest;
					var configuration = ParentProject.GlobalConfiguration;
					// Without a global configuration the caption is cleared. With one, it is built
					// from the target name and TEST_FRAMEWORK_NAME.
					if (configuration == null)
						UIDescription = null;
					else
						UIDescription = VisualGDBFormattedStringExpression.MakeFormattedExpression(configuration, r.ReferencedTarget.Definition.name, "TEST_FRAMEWORK_NAME");
				}
				else
				{
					ImageId = CMakeImageIndex.Reference;
					UIDescription = r.Text;
				}
				_Ref = r;
				return true;
			}

		}
		return false;
	}

	public override PropertyBag CreateProperties()
	{
		return new CustomBrowseObject(new BrowseObject(this), Name, "CMake Reference");
	}

	public virtual ProjectItemType ItemKind { get { return ProjectItemType.Reference; } }

	public string Label { get { return null; } }

	public bool IsEditable { get { return false; } }

	/// <summary>
	/// All lookups run before the confirmation prompt, so a missing target, argument or change set
	/// throws without asking anything. The argument is first searched by the target's name and then
	/// by its link name. Answering no leaves everything unchanged. Otherwise the argument value is
	/// cleared, the library is removed from the change set, the referenced target's file is marked
	/// as affected, and the project reloads.
	/// </summary>
	public void RemoveReference(bool deleteLocalFiles)
	{
		if (_Ref.ReferencedTarget == null)
			throw new Exception("Could not locate a target corresponding to " + _Ref.FullPath);

		var definition = ParentProject.Editor.FindTargetDefinition(_Ref.Target);
		string targetName = _Ref.ReferencedTarget.Definition.name;
		var reference = definition.Statements?.SelectMany(statement => statement.Arguments).FirstOrDefault(arg => arg.Value == targetName);
		if (reference == null)
		{
			string linkName = ParentProject.Editor.GetLinkName(_Ref.ReferencedTarget);
			reference = definition.Statements?.SelectMany(statement => statement.Arguments).FirstOrDefault(arg => arg.Value == linkName);
		}

		if (reference == null)
			throw new Exception("Unable to locate a direct reference to " + _Ref.Text + " among target_link_libraries() statements for " + _Ref.Target.Definition.name);

		var ch = ParentProject.Editor.GetTargetChanges(_Ref.Target);
		if (ch == null)
			throw new Exception("Could not locate changes collection for target");

		if (!Dialogs2.ShowYesNo("Remove reference to " + _Ref.Text + "?"))
			return;

		reference.Value = null;

		ch.LinkLibraries.Remove(_Ref.Text);
		ch.AffectedFiles.Add(_Ref.ReferencedTarget.FullPath);
		ParentProject.ReloadProject(false);
	}

	public void SetName(string value)
	{
		throw new NotSupportedException();
	}

	public void OnNameChanged(string value)
	{
	}

	public class BrowseObject
	{
		readonly CMakeReferenceItem _Item;

		public BrowseObject(CMakeReferenceItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string FullPath { get { return _Item._Ref?.FullPath; } }
		public string RawPath { get { return _Item._Ref?.RawPath; } }
	}
}
