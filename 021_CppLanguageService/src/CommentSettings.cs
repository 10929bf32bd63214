using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Bufferization.Stateless;

/// <summary>
/// UsesBlockComments tells whether BlockStart and BlockEnd apply; LineComment is separate from
/// them.
/// </summary>
public struct CommentSettings
{
    public string LineComment, BlockStart;
    public string BlockEnd;
    public bool UsesBlockComments;
}
