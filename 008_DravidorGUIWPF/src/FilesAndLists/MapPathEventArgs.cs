using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// A path on its way between the browse dialog and the text box; handlers rewrite Path in place.
    /// </summary>
    public class MapPathEventArgs : EventArgs
    {
        public string Path;
        public PathMapDirection Direction;
        public bool UseRelativePath;
        public IFSAccessor TargetMachineAccessor;
        /// <summary>
        /// Names of the variables that may stand for a part of the path, separated by '|'.
        /// </summary>
        public string RelatedVariableNames;
        public AutoPathTransformationTypes AllowedPathTransformations = AutoPathTransformationTypes.Default;

        public bool IsSubstitutionAllowed(AutoPathTransformationTypes type)
        {
            return (AllowedPathTransformations & type) == type;
        }
    }
}
