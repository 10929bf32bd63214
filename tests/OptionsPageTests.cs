using System.ComponentModel;
using System.Reflection;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using Xunit;

public class OptionsPageTests
{
    // The package's "Indexing" page of the C/C++ options shows CppLanguageServiceSettings.Indexing
    // with its groups flattened (ReflectSubFields); this page does the same over its own settings
    // object, since the package's pages read the running language service's settings.
    class IndexingPage : OptionsDialogPage
    {
        public CppLanguageServiceSettings Settings;
        protected override IReflectableSettings SettingsProvider => Settings;
        protected override bool ReflectSubFields => true;
        protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("Indexing");
    }

    [Fact]
    public void AnOptionsPageShowsTheSettingsGroupsAndWritesEditsBackIntoThem()
    {
        // The IDE creates the pages: DialogPage's constructor asks the IDE's thread services, which
        // do not exist here, so the page is made without running it.
        var page = (IndexingPage)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(IndexingPage));
        page.Settings = new CppLanguageServiceSettings();
        Assert.Same(page, page.AutomationObject);

        var property = TypeDescriptor.GetProperties(page)["GlobalCache.MaxParseThreads"];
        Assert.NotNull(property);
        Assert.Equal("Maximum parse threads", property.DisplayName);
        Assert.Equal("Global Cache Settings", property.Category);
        Assert.Equal(page.Settings.Indexing.GlobalCache.MaxParseThreads, property.GetValue(page));
        Assert.False(property.ShouldSerializeValue(page));

        // The groups are structs: the edit must reach the settings object, not a copy.
        int edited = page.Settings.Indexing.GlobalCache.MaxParseThreads + 3;
        property.SetValue(page, edited);
        Assert.Equal(edited, page.Settings.Indexing.GlobalCache.MaxParseThreads);
        Assert.True(property.ShouldSerializeValue(page));

        // Enum settings are shown and typed in by the texts of their [DisplayText] attributes.
        var scope = TypeDescriptor.GetProperties(page)["Search.FindReferencesScope"];
        Assert.Equal("Entire solution", scope.Converter.ConvertToString(scope.GetValue(page)));
        scope.SetValue(page, scope.Converter.ConvertFromString("Current project only"));
        Assert.Equal(CppLanguageServiceSettings.ProjectSearchMode.CurrentProject, page.Settings.Indexing.Search.FindReferencesScope);
    }
}
