namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// A user-level build variable: its name and the value it stands for.
    /// </summary>
    public class BuildVariable
    {
        public string Name;
        public string Value;

        /// <summary>
        /// "NAME=VALUE", the form a variable list shows it in.
        /// </summary>
        public override string ToString() => Name + "=" + Value;
    }
}
