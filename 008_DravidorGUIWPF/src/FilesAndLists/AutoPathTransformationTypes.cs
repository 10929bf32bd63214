/*
 * Bit flags that select which substitutions apply to a path; values can be combined.
 */
using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        None = 0x0,
        SubstituteVariables = 0x1,
        SubstituteSysroot = 0x2,
        /// <summary>
        /// Equals SubstituteVariables | SubstituteSysroot.
        /// </summary>
        SubstituteSysrootAndVariables = 0x3,
        Default = SubstituteVariables,
    }
}
