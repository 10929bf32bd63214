/// <summary>
/// Exposes a project writer and tests a target against a name, exactly or loosely, returning a
/// string.
/// </summary>
internal interface ITargetMatcher<TargetType>
{
    IProjectWriter<TargetType> Matcher { get; }

    string MatchesTarget(TargetType target, string name, bool exactMatch);
}
