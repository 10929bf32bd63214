using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// The project mode of an mbed project: the state that the user chose for each test case, by
    /// test name (a test without a stored choice gets its default from the project).
    /// </summary>
    public class MbedProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        [XmlIgnore]
        public Dictionary<string, MbedTestCaseState> TestCaseStateDictionary = new Dictionary<string, MbedTestCaseState>();

        /// <summary>
        /// The dictionary as the project file stores it (XML serialization cannot write a
        /// dictionary).
        /// </summary>
        public MbedTestCaseRecord[] TestCaseStates
        {
            get => TestCaseStateDictionary.Select(kv => new MbedTestCaseRecord { TestCaseID = kv.Key, State = kv.Value }).ToArray();
            set
            {
                TestCaseStateDictionary = new Dictionary<string, MbedTestCaseState>();
                foreach (var record in value.EnsureNotNull())
                    TestCaseStateDictionary[record.TestCaseID ?? ""] = record.State;
            }
        }
    }
}
