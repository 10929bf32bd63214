using System;

namespace ZalmeZa.Editor.Interfaces
{
    /// <summary>
    /// What a document checkpoint is taken for: the state before an AI step's edits (primary,
    /// with the step's outline) or the state right after they were applied (secondary).
    /// </summary>
    [Flags]
    public enum CheckpointOptions
    {
        Primary = 1,
        Secondary = 2,
        Quaternary = 8,
    }
}
