using System.IO;

/// <summary>
/// The Cosmic STM8 compiler (ToolchainSubtype.CXSTM8), which only MSBuild projects build.
/// </summary>
internal static class IXVIRO8Support
{
	/// <summary>
	/// The Cosmic compiler finds device headers and libraries only in its own installation: the
	/// ones that the device's BSP provides for it (the BSP's folder named after the compiler, e.g.
	/// "cxstm8" for cxstm8.exe) are copied into the toolchain's folder, keeping their subfolders,
	/// where they are missing or older. A BSP without such a folder adds nothing.
	/// </summary>
	public static void AugmentToolchainForIXVIRO8(string toolchainDirectory, string compilerFileName, string bspDirectory)
	{
		if (toolchainDirectory == null || compilerFileName == null || bspDirectory == null)
			return;

		string source = Path.Combine(bspDirectory, Path.GetFileNameWithoutExtension(compilerFileName));
		if (!Directory.Exists(source))
			return;

		foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(toolchainDirectory, file.Substring(source.Length).TrimStart('\\', '/'));
			if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(file))
				continue;
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target, true);
		}
	}
}
