using System;
using ZalmeZa.Commands;

/// <summary>
/// The build machine and CMake command of a configure run that got no reply through the CMake
/// file API: CMakeProject keeps it in CMakeWithoutFileAPI.xml in its work directory and, while
/// machine and command stay the same, loads the project through the CMake server at once.
/// </summary>
public struct CMakeFileAPIFallbackKey : IEquatable<CMakeFileAPIFallbackKey>
{
	public RemoteHostSettings Host;
	public string Command;

	public bool Equals(CMakeFileAPIFallbackKey other) => RemoteHostSettings.AreEqual(Host, other.Host) && Command == other.Command;

	public override bool Equals(object obj) => obj is CMakeFileAPIFallbackKey key && Equals(key);

	public override int GetHashCode() => Command?.GetHashCode() ?? 0;
}
