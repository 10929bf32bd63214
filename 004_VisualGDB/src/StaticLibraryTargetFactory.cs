/*
 * Turns a project item into a tree target by its runtime type: static-library BSP targets,
 * executable projects and board components get their own node types, and anything else goes to the
 * base factory.
 */
using BSPEngine;
using Microsoft.Win32;

internal class StaticLibraryTargetFactory : ItemServices
{
	public override ProjectTarget CreateTarget(ProjectContext3 target, ProjectItem settingInfo)
	{
		// This cast throws InvalidCastException when the context is any other type.
		NRFConnectSubsystem con = (NRFConnectSubsystem)target;
		ExtendedCodeModel.BspTarget arLib = settingInfo as ExtendedCodeModel.BspTarget;
		if (arLib != null)
		{
			// BSP targets of any other type skip the later checks and go to the base factory.
			if (arLib.h1.type == "STATIC_LIBRARY")
			{
				return new AppComponent(con, arLib, false);
			}
			return base.CreateTarget(target, settingInfo);
		}
		ExecutableProject na = settingInfo as ExecutableProject;
		if (na != null)
		{
			return new TargetFolderNode(con, na);
		}
		BoardComponent xKey = settingInfo as BoardComponent;
		if (xKey != null)
		{
			return new BoardFolderNode(target, this, xKey);
		}
		return base.CreateTarget(target, settingInfo);
	}
}
