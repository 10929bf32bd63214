using System;

/// <summary>
/// The project's build settings do not say enough to build it (such as a CMake preset with no
/// build directory); the message says what is missing, and the IDE's build (016 ConfigProvider)
/// offers to review the project's CMake presets.
/// </summary>
public class ReviewPresetsException : Exception
{
	public ReviewPresetsException(string message)
		: base(message)
	{
	}
}
