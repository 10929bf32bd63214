/// <summary>
/// Command-line conventions of the GCC-style toolchains that the BSPs use.
/// </summary>
public static class BSPCommandLineInfo
{
    /// <summary>
    /// The choices of a "warning" option: its switch ("-Wshadow" or "shadow") is left at the
    /// toolchain default, enabled, disabled or made an error.
    /// </summary>
    public static readonly IDescriptorMapper DefaultSyntaxCheck = new WarningSwitchMapper();

    class WarningSwitchMapper : IDescriptorMapper
    {
        public VariableModel.VariableSpec[] FindCodes(string name)
        {
            string warning = name.StartsWith("-W") ? name.Substring(2) : name;
            return new[]
            {
                new VariableModel.VariableSpec("", "Default", null),
                new VariableModel.VariableSpec("-W" + warning, "Enabled", null),
                new VariableModel.VariableSpec("-Wno-" + warning, "Disabled", null),
                new VariableModel.VariableSpec("-Werror=" + warning, "Error", null),
            };
        }

        /// <summary>
        /// The warning that a value of FindCodes switches ("-Wno-shadow" gives "shadow"); null for
        /// the default, which passes no switch.
        /// </summary>
        public string GetName(VariableModel.VariableSpec spec)
        {
            string value = spec.Name;
            if (string.IsNullOrEmpty(value))
                return null;
            foreach (var prefix in new[] { "-Werror=", "-Wno-", "-W" })
                if (value.StartsWith(prefix))
                    return value.Substring(prefix.Length);
            return value;
        }
    }
}
