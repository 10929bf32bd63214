namespace BSPEngine
{
    /// <summary>
    /// A register that running the FLASH patcher changes and that is restored afterwards.
    /// Without an explicit Expression it is the CPU register $Name. RequiresStep registers are set
    /// to NewValue before the patcher's first step.
    /// </summary>
    public struct PreservedRegister
    {
        public string Name;
        public string Expression;
        public string NewValue;
        public bool RequiresStep;

        public PreservedRegister(string name, string newValue, bool requiresStep)
        {
            Name = name;
            Expression = null;
            NewValue = newValue;
            RequiresStep = requiresStep;
        }

        public bool IsCPURegister => Expression == null;

        public string GDBExpression => Expression ?? "$" + Name;
    }
}
