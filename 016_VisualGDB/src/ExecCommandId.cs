/// <summary>
/// Context menu commands of the C/C++ editor that a source file extension handles.
/// </summary>
public enum ExecCommandId
{
    Add_to_CodeMap,
    Go_To_Code_Explorer,
    Add_Realtime_Watch,
    Walk_Disassembly_Here,
    AI_Edit,
}
