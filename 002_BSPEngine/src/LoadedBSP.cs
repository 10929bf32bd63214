using System.Collections.Generic;

namespace BSPEngine
{
    /// <summary>
    /// A BSP loaded from its folder, with the devices it supports.
    /// </summary>
    public class LoadedBSP
    {
        /// <summary>
        /// The toolchain that builds for the BSP's devices.
        /// </summary>
        public LoadedToolchain Toolchain;

        /// <summary>
        /// A device of the BSP with its inherited settings expanded.
        /// </summary>
        public class LoadedMCU
        {
            public MCU ExpandedMCU;
            public LoadedBSP BSP;
        }

        /// <summary>
        /// A device together with the values that the project chose for its properties.
        /// </summary>
        public class ConfiguredMCU
        {
            public readonly LoadedMCU MCU;
            public readonly Dictionary<string, string> Configuration;

            public ConfiguredMCU(LoadedMCU mcu, Dictionary<string, string> configuration)
            {
                MCU = mcu;
                Configuration = configuration ?? new Dictionary<string, string>();
            }

            public MCU ExpandedMCU => MCU?.ExpandedMCU;
            public LoadedBSP BSP => MCU?.BSP;
        }
    }
}
