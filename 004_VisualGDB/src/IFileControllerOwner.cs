/// <summary>
/// Something that works on a target and gives access to that target's file system.
/// </summary>
public interface IFileControllerOwner
{
	ISshConnection Controller2 { get; }
}
