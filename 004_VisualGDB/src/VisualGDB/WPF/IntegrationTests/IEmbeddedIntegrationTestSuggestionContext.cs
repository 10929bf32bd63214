using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalmeZa.Debugging.Disassembler;
using ZalmeZa.Extensibility;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.Managed;
using ZalmeZa.Misc;
using ZalmeZa.Workflows.VisualStudio;
using VisualGDB.Backend;
using VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet;

namespace VisualGDB.WPF.IntegrationTests
{
    public interface IEmbeddedIntegrationTestSuggestionContext
    {
        /// <summary>
        /// Lists the available code tags and function names for the suggestions. GoToLocation
        /// navigates to the location a breakpoint request refers to.
        /// </summary>
        string[] AllCodeTags { get; }
        string[] AllFunctions { get; }
        void GoToLocation(EmbeddedIntegrationTest.BreakpointRequest rq);
    }

}
