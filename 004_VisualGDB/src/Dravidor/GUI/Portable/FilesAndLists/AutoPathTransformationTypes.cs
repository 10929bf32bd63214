/*
 * Flag bits naming automatic path transformations, which may be combined by OR.
 */
using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        None = 0x0,
        SubstituteVariables = 0x1,
        SubstituteSysroot = 0x2,
        SubstituteSysrootAndVariables = SubstituteVariables | SubstituteSysroot,
        MapEmptyPath = 0x4,
        /// <summary>
        /// Same value as SubstituteVariables, which is 1.
        /// </summary>
        Default = SubstituteVariables,
    }
}
