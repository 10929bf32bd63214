/*
 * Supplies lists of known code tags and function names for embedded integration test suggestions,
 * and navigates to the location given by a breakpoint request.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VisualGDB.Backend;
using VisualGDB.Backend.Embedded.IntegrationTests;

namespace VisualGDB.WPF.IntegrationTests
{
    public interface IEmbeddedIntegrationTestSuggestionContext
    {
        string[] AllCodeTags { get; }
        string[] AllFunctions { get; }
        void GoToLocation(EmbeddedIntegrationTest.BreakpointRequest rq);
    }

}
