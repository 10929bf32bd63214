/// <summary>
/// The Java library projects of one Android framework that an Ant-built project references, by
/// their paths relative to the project (forward slashes), as project.properties lists them.
/// </summary>
public class JavaReferenceInfo
{
	public string FrameworkID;
	public string[] RelativePaths;
}
