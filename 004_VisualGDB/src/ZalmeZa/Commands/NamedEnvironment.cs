namespace ZalmeZa.Commands
{
    /// <summary>
    /// An environment preset of the smart terminal: the variables it sets, under the name the user
    /// picks it by (edited in the environment set editor, handed to the terminal's lookups).
    /// </summary>
    public class NamedEnvironment : ModifiedEnvirionment
    {
        public string Name;

        public override string ToString() => Name;
    }
}
