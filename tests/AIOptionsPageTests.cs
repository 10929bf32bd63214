/*
 * Checks that the AI options page serves as its own automation object, and that setting
 * CodeSizeLimitPerRequest through TypeDescriptor writes into the AI settings of the current
 * AppHost action runner.
 */
using System.ComponentModel;
using VisualGDB;
using VisualGDB.VSPackage.OptionsPages;
using Xunit;

[Collection("AppHost")]
public class AIOptionsPageTests
{
    [Fact]
    public void TheAIPageFindsItsSettingsGroupAndWritesEditsIntoIt()
    {
        // ActionRunner is static, so it is restored in finally, and the AppHost collection keeps
        // xUnit from running such tests in parallel.
        var previousRunner = AppHost.ActionRunner;
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            // The IDE creates the pages; DialogPage's constructor needs its thread services.
            var page = (AIOptionsPage)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(AIOptionsPage));
            Assert.Same(page, page.AutomationObject);

            var property = TypeDescriptor.GetProperties(page)["CodeSizeLimitPerRequest"];
            Assert.NotNull(property);
            property.SetValue(page, 4096);
            Assert.Equal(4096, AppHost.ActionRunner.Settings.AI.CodeSizeLimitPerRequest);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }
}
