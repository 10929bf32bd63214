/*
 * Kinds of list entries, from plain strings to files, folders and custom.
 */
using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public enum ListType
    {
        String,
        Variable,
        File,
        Folder,
        FolderWithRelFlag,
        StringWithFlag,
        StringWithOptionalMinus,
        Custom,
    }
}
