using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// A path to turn relative or absolute against the base that the transformer knows; handlers
    /// rewrite Path in place.
    /// </summary>
    public class RebasePathEventArgs : EventArgs
    {
        public string Path;
        public RelativePathTransformDirection Direction;
        public IFSAccessor Accessor;
    }
}
