namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// The name of a pinned variable's type as the symbols give it; the default value has none.
    /// </summary>
    public struct PinnedVariableTypeName
    {
        public string Name;

        public override string ToString()
        {
            return Name;
        }
    }
}
