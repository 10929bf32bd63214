namespace BSPEngine
{
    /// <summary>
    /// A package folder that may hold a board support package (BSP.xml); LoadedBSP.Load reads it.
    /// </summary>
    public class BSPSummary
    {
        public readonly string Directory;

        public BSPSummary(string directory)
        {
            Directory = directory;
        }

        public override string ToString() => Directory;
    }
}
