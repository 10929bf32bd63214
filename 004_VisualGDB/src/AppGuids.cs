/// <summary>
/// Holds the application's GUID as a constant string, without braces.
/// </summary>
public class AppGuids {
    public const string ApplicationGuid = "803FD0C6-D64E-4E16-9DC3-1DAEC859A3D2";
}
