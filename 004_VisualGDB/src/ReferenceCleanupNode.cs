/*
 * Filter folder node that picks command handlers for sketch targets and handles dragged main
 * sketch nodes. SelectSymbols returns Control only when every dragged item is a MainSketchNode.
 * MapSymbols removes or renames each such file's references under the root sketch folder and adds
 * its path to that folder's files. It then saves settings and reloads sources.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;

internal class ReferenceCleanupNode : FilterFolderNode, ISymbolMapper
{
	public ReferenceCleanupNode(BuildSystemBase buildSystem, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter, NullSettingsSerializer serializer)
		: base(buildSystem, filter, serializer)
	{
	}

	protected override void ApplyFilter(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
	{
		base.ApplyFilter(filter);
		if (filter.Target is SketchTarget)
		{
			// Sketch image entries get the nested SourceFileNode handler, and other sketch-target
			// filters get the plain base handler.
			if (ArduinoProject.IsSketchImageEntry(filter))
			{
				Commands = new SourceFileNode(project, filter.Target, null);
				return;
			}

			Commands = new CommandHandlerBase<BuildSystemBase, BuildTarget2>(project, filter.Target, null);
		}
	}

	public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
	{
		// An empty sequence yields None, because FirstOrDefault returns null before any count is
		// compared.
		if (items.FirstOrDefault() != null && items.OfType<MainSketchNode>().Count() == items.Count())
			return ModifierKeys2.Control;

		return ModifierKeys2.None;
	}

	public void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 modifiers)
	{
		foreach (MainSketchNode node in items.OfType<MainSketchNode>())
		{
			string path = project.GetItemDisplayName(node.Descriptor);
			if (path != null)
			{
				VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder rootFolder = (project as ArduinoProject).ProjectModeSettings.RootSketchFolder;
				rootFolder.RemoveOrRenameAllReferencesToFileRecursively(path, null);
				// The check uses the folder's path comparer, so the same path is not listed twice.
				if (!rootFolder.Files.Contains(path, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.PathComparer.Instance))
					rootFolder.Files.Add(path);
			}
		}

		project.SaveSettings();
		project.ReloadSources();
	}

	private class SourceFileNode : CommandHandlerBase<BuildSystemBase, BuildTarget2>
	{
		public SourceFileNode(BuildSystemBase buildSystem, BuildTarget2 target, string name = null)
			: base(buildSystem, target, name)
		{
		}
	}
}
