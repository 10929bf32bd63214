using System;

/// <summary>
/// The project's build settings do not say enough to build it (such as a CMake preset with no
/// build directory); the message says what is missing.
/// </summary>
public class BuildConfigurationException : Exception
{
	public BuildConfigurationException(string message)
		: base(message)
	{
	}
}
