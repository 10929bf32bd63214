namespace BSPEngine
{
    /// <summary>
    /// A device as a BSP describes it.
    /// </summary>
    public class MCU
    {
        public string ID;
        public string UserFriendlyName;
        public string FamilyID;
        /// <summary>
        /// The main FLASH and RAM regions; a base of 0xFFFFFFFF means the region is unknown.
        /// </summary>
        public uint FLASHBase = uint.MaxValue;
        public int FLASHSize;
        public uint RAMBase = uint.MaxValue;
        public int RAMSize;
        /// <summary>
        /// The path of the device in the device tree of the package, such as "Vendor\\Family\\Subfamily".
        /// </summary>
        public string HierarchicalPath;
        public ToolFlags CompilationFlags;
        public string[] AdditionalHeaderFiles;
        public SysVarEntry[] AdditionalSystemVars;
        public AdvancedMemoryMap MemoryMap;
        /// <summary>
        /// The register description file of the device (an SVD or similar file).
        /// </summary>
        public string MCUDefinitionFile;
        public KeilExtension KeilExtension;
        public string[] AdditionalSourceFiles;

        /// <summary>
        /// The toolchain test of a new project compiles AdditionalSourceFiles too (the device's
        /// startup code needs them to link).
        /// </summary>
        public bool AdditionalSourcesRequiredForTesting;
        /// <summary>
        /// Symbols that the linker script needs; a test build defines each of them as 0.
        /// </summary>
        public string[] SymbolsRequiredByLinkerScript;
        /// <summary>
        /// The name of the program's entry function when it is not "main".
        /// </summary>
        public string MainFunctionName;
        /// <summary>
        /// Lines put before the test program that checks the device's build settings.
        /// </summary>
        public string[] AdditionalTestProgramLines;
        /// <summary>
        /// The device's settings that the project chooses (the project's MCU properties); their
        /// defaults apply where the project chooses none.
        /// </summary>
        public PropertyList ConfigurableProperties;
        /// <summary>
        /// Known defects of the device that builds for it work around (null: none).
        /// </summary>
        public MCUBugs Bugs;

        /// <summary>
        /// The memory map that the BSP gives, or else one made of the main FLASH and RAM regions;
        /// null when neither is known.
        /// </summary>
        public AdvancedMemoryMap GetEffectiveMemoryMap()
        {
            if (MemoryMap?.Memories != null && MemoryMap.Memories.Length > 0)
                return MemoryMap;

            var memories = new System.Collections.Generic.List<MCUMemory>();
            if (FLASHBase != uint.MaxValue && FLASHSize > 0)
                memories.Add(new MCUMemory { Name = "FLASH", Address = FLASHBase, Size = (ulong)FLASHSize, Flags = MCUMemoryFlags.IsDefaultFLASH });
            if (RAMBase != uint.MaxValue && RAMSize > 0)
                memories.Add(new MCUMemory { Name = "RAM", Address = RAMBase, Size = (ulong)RAMSize });
            return memories.Count == 0 ? null : new AdvancedMemoryMap { Memories = memories.ToArray() };
        }

        internal MCU ShallowCopy() => (MCU)MemberwiseClone();

        public override string ToString() => UserFriendlyName ?? ID;
    }
}
