namespace BSPEngine
{
    /// <summary>
    /// What the program hands to an SDK importer while it generates a BSP.
    /// </summary>
    public interface ISDKImportHost
    {
    }
}
