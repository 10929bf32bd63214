public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// Raised when a shared library is loaded or unloaded; Name is its path.
    /// </summary>
    public class ChangeArgs : System.EventArgs
    {
        public string Name;
        public bool IsLoaded;
    }
}
