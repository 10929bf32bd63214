namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// A new-target template of the Add New Item window that a project makes in code: the CMake
    /// statement that defines the target ($$TARGETNAME$$ and $$TARGETSOURCES$$ are filled in) and
    /// the text of its first source file, $$TARGETNAME$$.cpp.
    /// </summary>
    public class SimpleTargetTemplate
    {
        public string CMakeStatement;
        public string SourceText;

        /// <summary>
        /// The header that a library's callers include (the embedded static library gives one).
        /// </summary>
        public string HeaderText;
    }
}
