using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed {
    /// <summary>
    /// The test cases of an mbed project split by their state, saved with XmlTools beside the
    /// project's code model.
    /// </summary>
    public class MbedTestCaseList {
        public List<MbedTestCase> ActiveTestCases = new List<MbedTestCase>();
        public List<MbedTestCase> InactiveTestCases = new List<MbedTestCase>();

        [XmlIgnore]
        public IEnumerable<MbedTestCase> AllTestCases => ActiveTestCases.Concat(InactiveTestCases);
    }
}
