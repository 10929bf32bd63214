/*
 * Tree node of a remotely controlled project: children are found by name, commands run by GUID and
 * integer value, and properties come from its browse object.
 */
using System;

namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledProjectNode
	{
		string Name { get; }
		string FullPath { get; }

		int IconIndex { get; }

		IRemoteControlledProjectNode[] Children { get; }
		IRemoteControlledProjectNode TryGetChildByName(string name);

		void ExecuteCommand(Guid typeGUID, int intValue, bool background);
		IRemoteControlledBrowseObject BrowseObject { get; }
	}
}
