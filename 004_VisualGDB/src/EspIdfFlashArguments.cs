using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// What programming the device of a make-built ESP-IDF project writes, as its build tells it
/// ("To flash all build output, run 'make flash' or:" followed by the esptool write_flash command):
/// the images by their offsets (paths as the build gives them) and the write_flash options.
/// </summary>
internal class EspIdfFlashArguments
{
	/// <summary>
	/// The offset (0x...) and the file of each image, in the order of the command.
	/// </summary>
	public readonly List<KeyValuePair<string, string>> Images = new List<KeyValuePair<string, string>>();

	public readonly List<string> Options = new List<string>();

	/// <summary>
	/// The arguments as the debugger's FLASH programming takes them (the debugging info's
	/// AdditionalEmbeddedVariables, as the CMake-built projects give their flasher_args.json): each
	/// offset followed by its image, then the options. An image path that is not rooted is relative
	/// to the project directory the build runs in; with localPaths the build's paths are given as
	/// this computer's. Paths use forward slashes.
	/// </summary>
	public string GetCommandLine(PathSegments context, EspIdfToolchain toolchain, bool localPaths)
	{
		return string.Join(" ", Images.SelectMany(i => new[] { i.Key, GetImagePath(i.Value, context, toolchain, localPaths) }).Concat(Options).ToArray());
	}

	static string GetImagePath(string path, PathSegments context, EspIdfToolchain toolchain, bool localPaths)
	{
		if (!path.StartsWith("/") && !Path.IsPathRooted(path) && toolchain.ProjectDir != null)
			path = toolchain.ProjectDir.TrimEnd('/', '\\') + "/" + path;
		if (localPaths && context?.CurrentSourceDirMapping != null)
			path = context.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(path, context.BuildEnv, false, false) ?? path;
		return path.Replace('\\', '/');
	}
}
