/*
 * Converts a virtual directory tree into a snapshot by recursing into subdirectories, storing each
 * file path relative to basePath; null file or subdirectory lists stay null.
 */
using BSPEngine;
using System.Linq;

internal static class VirtualDirectoryExtensions
{
	public static VirtualDirectorySnapshot ToSnapshot(this ImportedExternalProject.VirtualDirectory directory, string basePath)
	{
		return new VirtualDirectorySnapshot
		{
			Name = directory.Name,
			Files = directory.Files?.Select(f => new VirtualFileSnapshot { RelativePath = NativePath.GetRelativePath2(basePath, f.FullPath, false) }).ToArray(),
			Subdirectories = directory.Subdirectories?.Select(d => d.ToSnapshot(basePath)).ToArray(),
		};
	}
}
