/// <summary>
/// Looks up values in an IArtifactSource by joining a prefix and suffix with underscores, returning
/// null for a null source. For prefix "a" and suffix "b", ComposeUnderscoredKey looks up "_a_b",
/// while the other three methods all look up "a_b".
/// </summary>
public static class KeyNameExtensions
{
	public static string ComposeUnderscoredKey(this IArtifactSource source, string prefix, string suffix)
	{
		if (source == null)
			return null;

		return source.GetValue("_" + prefix + "_" + suffix);
	}

	public static string ComposeKey(this IArtifactSource source, string prefix, string suffix)
	{
		if (source == null)
			return null;

		return source.GetValue(prefix + "_" + suffix);
	}

	public static string ComposeKeySeparated(this IArtifactSource source, string prefix, string suffix)
	{
		if (source == null)
			return null;

		return source.GetValue(prefix + "_" + suffix);
	}

	public static string ComposeKeyPair(this IArtifactSource source, string prefix, string suffix)
	{
		if (source == null)
			return null;

		return source.GetValue(prefix + "_" + suffix);
	}
}
