using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// An mbed build profile's flags for one toolchain, one list per kind (the "common", "asm", "c",
    /// "cxx" and "ld" lists of the profile), and the changes that a project's build settings make to
    /// the profile it builds with.
    /// </summary>
    public class MbedProfile
    {
        /// <summary>
        /// The flag lists of a profile, by kind (MbedFlagsType); a list that was never set is null.
        /// </summary>
        public class Flags
        {
            public string[] common;
            public string[] asm;
            public string[] c;
            public string[] cxx;
            public string[] ld;

            public string[] Get(MbedFlagsType type)
            {
                switch (type)
                {
                    case MbedFlagsType.common:
                        return common;
                    case MbedFlagsType.asm:
                        return asm;
                    case MbedFlagsType.c:
                        return c;
                    case MbedFlagsType.cxx:
                        return cxx;
                    case MbedFlagsType.ld:
                        return ld;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
            }

            public void Set(MbedFlagsType type, string[] flags)
            {
                switch (type)
                {
                    case MbedFlagsType.common:
                        common = flags;
                        break;
                    case MbedFlagsType.asm:
                        asm = flags;
                        break;
                    case MbedFlagsType.c:
                        c = flags;
                        break;
                    case MbedFlagsType.cxx:
                        cxx = flags;
                        break;
                    case MbedFlagsType.ld:
                        ld = flags;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
            }

            /// <summary>
            /// These flags with those of the definition appended (each flag once): its C and C++ flags
            /// (the bundle's Linker and Debugger strings, as the CMake build subsystem appends them to
            /// CFLAGS and CXXFLAGS) and its linker inputs, library directories (-L) and libraries (-l).
            /// </summary>
            internal Flags CombineWith(BuildFlagDefinition definition)
            {
                var result = new Flags { common = common, asm = asm, c = c, cxx = cxx, ld = ld };
                result.c = Append(result.c, Split(definition.Settings.Linker));
                result.cxx = Append(result.cxx, Split(definition.Settings.Debugger));
                result.ld = Append(result.ld, definition.Linker.Inputs ?? new string[0]);
                result.ld = Append(result.ld, (definition.Linker.Directories ?? new string[0]).Select(d => "-L" + d));
                result.ld = Append(result.ld, (definition.Linker.Libraries ?? new string[0]).Select(l => "-l" + l));
                return result;
            }

            static IEnumerable<string> Split(string flags) => (flags ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            static string[] Append(string[] flags, IEnumerable<string> added)
            {
                var result = new List<string>(flags ?? new string[0]);
                foreach (var flag in added)
                    if (!result.Contains(flag))
                        result.Add(flag);
                return result.ToArray();
            }
        }

        /// <summary>
        /// What a project changes in the profile: the flags it adds and those it removes, by kind.
        /// </summary>
        public class FlagsDelta
        {
            public Flags AddedFlags = new Flags();
            public Flags RemovedFlags = new Flags();
        }
    }
}
