/*
 * Tests ObjectDescriptor, which exposes a settings object as property descriptors. Captions come
 * from [FormattingException] or from the property name split at capitals. Edits are buffered until
 * CommitChanges, which runs inside the target's commit scope. ShouldSerializeValue reports values
 * that differ from a fresh instance. Pages backed by IPropertyListProvider get list and choice
 * editors. A separate class checks that each PageRegistry entry is keyed by its category and title
 * and has a matching ProvideObject registration.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xunit;

public class PropertyPageTests
{
    public enum DebugMode { Local, Remote }

    // A per-target settings object as the project's property pages show them: plain properties
    // with [FormattingException] captions, and a commit scope that stores the edited copy.
    public class TargetSettings : ICommitScopeFactory
    {
        [FormattingException("Command Line Arguments", "Arguments passed to the target.")]
        public string DebugArguments { get; set; } = "--old";

        /// <summary>
        /// Without an attribute its caption is derived from the name: "Timeout Seconds".
        /// </summary>
        public int TimeoutSeconds { get; set; } = 10;

        /// <summary>
        /// Starts at Local, the first member, which the test relies on before committing.
        /// </summary>
        public DebugMode Mode { get; set; }

        /// <summary>
        /// Both fields are set only when the commit scope is disposed.
        /// </summary>
        public int CommittedArgumentsCount;
        public string ArgumentsWhenScopeClosed;

        /// <summary>
        /// DebugArguments is read when the scope closes, so the value recorded shows whether commit
        /// wrote it before the close.
        /// </summary>
        public IDisposable CreateCommitScope() => new ActionDisposable(() => { CommittedArgumentsCount++; ArgumentsWhenScopeClosed = DebugArguments; });
    }

    class ActionDisposable : IDisposable
    {
        readonly Action _Action;
        public ActionDisposable(Action action) { _Action = action; }
        /// <summary>
        /// Runs the action on every Dispose, without a guard against repeats.
        /// </summary>
        public void Dispose() => _Action();
    }

    [Fact]
    public void EditsOnAPropertyPageAreHeldUntilApplyThenWrittenToTheSettingsObject()
    {
        var settings = new TargetSettings();
        int changes = 0;
        // ManagedPropertyPage wraps each target this way: edits are buffered and mark the page dirty.
        var descriptor = new ObjectDescriptor(new ObjectWrapper { TargetObject = settings }, true, (s, e) => changes++);

        // The descriptor was built with the buffering flag and the change callback that counts
        // into changes.
        var properties = descriptor.GetProperties();
        var args = properties["DebugArguments"];
        Assert.Equal("Command Line Arguments", args.DisplayName);
        Assert.Equal("Arguments passed to the target.", args.Description);
        Assert.Equal("Timeout Seconds", properties["TimeoutSeconds"].DisplayName);

        // The value goes to the descriptor's buffer, not yet to the settings object.
        args.SetValue(settings, "--new");
        properties["Mode"].SetValue(settings, DebugMode.Remote);
        // The callback runs once per edit: two edits give 2.
        Assert.Equal(2, changes);
        Assert.Equal("--new", args.GetValue(settings));
        // The settings object still holds its initial values until commit.
        Assert.Equal("--old", settings.DebugArguments);
        Assert.Equal(DebugMode.Local, settings.Mode);

        // Apply: every target's commit scope is opened, the values committed, then the scopes closed.
        using (new DisposableGroup(new[] { descriptor.BeginCommit() }))
            descriptor.CommitChanges();

        // The using block has disposed the scope, so the values are now written to the object.
        Assert.Equal("--new", settings.DebugArguments);
        Assert.Equal(DebugMode.Remote, settings.Mode);
        // One target gives exactly one scope and one close.
        Assert.Equal(1, settings.CommittedArgumentsCount);
        // "--new" here means CommitChanges wrote the value before the scope was disposed.
        Assert.Equal("--new", settings.ArgumentsWhenScopeClosed);
    }

    [Fact]
    public void OnlyValuesThatDifferFromAFreshSettingsObjectAreShownAsChanged()
    {
        // 30 differs from the default of 10 that a fresh TargetSettings has.
        var settings = new TargetSettings { TimeoutSeconds = 30 };
        var properties = new ObjectDescriptor(new ObjectWrapper { TargetObject = settings }).GetProperties();

        // Compared with a fresh object: 30 against 10 counts as changed, while "--old" equals the
        // default.
        Assert.True(properties["TimeoutSeconds"].ShouldSerializeValue(settings));
        Assert.False(properties["DebugArguments"].ShouldSerializeValue(settings));
    }

    // A page whose properties come from a property set (one group of a target's properties).
    class ListProperty : VariableModel.IArrayHolder
    {
        /// <summary>
        /// The list editor reads and writes Items; it starts with one entry.
        /// </summary>
        public string[] Items { get; set; } = new[] { "inc" };
        public string[] Labels => new[] { "inc" };
    }

    class ChoiceProperty : VariableModel.IDescribed
    {
        /// <summary>
        /// Holds the current choice's value; Children pair each value with its shown label.
        /// </summary>
        public string Description { get; set; } = "O0";
        public VariableModel.VariableSpec[] Children => new[] { new VariableModel.VariableSpec("O0", "None"), new VariableModel.VariableSpec("O2", "Speed") };
        public VariableModel.VariableSpec Parent => new VariableModel.VariableSpec("O0", null);
        public bool IsExpandable => false;
    }

    class PropertyGroupPage : IPropertyListProvider
    {
        /// <summary>
        /// Each ParsedValue names an editor through Owner and becomes one property of the page.
        /// </summary>
        public VariableModel.ParsedValue[] Options { get; set; }
    }

    [Fact]
    public void PropertiesOfAPropertySetAreEditedThroughTheirEditors()
    {
        var includes = new ListProperty();
        var optimization = new ChoiceProperty();
        var page = new PropertyGroupPage
        {
            Options = new[]
            {
                new VariableModel.ParsedValue { Owner = includes, Name = "Include Directories", Text = "Directories searched for headers" },
                new VariableModel.ParsedValue { Owner = optimization, Name = "Optimization" },
            }
        };

        // The key replaces the space of "Include Directories" with an underscore, while
        // DisplayName keeps the space.
        var properties = new ObjectDescriptor(new ObjectWrapper { TargetObject = page }, true, null).GetProperties();
        var list = properties["Include_Directories"];
        Assert.Equal("Include Directories", list.DisplayName);
        // One item "inc", so the joined text is "inc", and nothing counts as changed yet.
        Assert.Equal("inc", list.GetValue(page));
        Assert.False(list.ShouldSerializeValue(page));

        // The separator defaults to ';'; empty entries are dropped.
        list.SetValue(page, "inc;;src");
        // "inc;;src" splits into "inc", "" and "src"; the empty one is dropped, leaving two items.
        Assert.Equal(new[] { "inc", "src" }, includes.Items);
        Assert.True(list.ShouldSerializeValue(page));

        // A choice is picked by the text the drop-down shows, and stored as its value.
        var choice = properties["Optimization"];
        // Exclusive: only the listed values are accepted.
        Assert.True(choice.Converter.GetStandardValuesExclusive(null));
        // Each choice is shown as its label followed by its value in parentheses.
        var speed = choice.Converter.GetStandardValues(null).Cast<object>().Single(v => v.ToString() == "Speed (O2)");
        // Set by the shown text "Speed (O2)", then stored as the value "O2".
        choice.SetValue(page, speed.ToString());
        Assert.Equal("O2", optimization.Description);
        Assert.True(choice.ShouldSerializeValue(page));
    }
}

public class PageRegistryTests
{
    [Fact]
    public void EveryRegisteredPageIsKeyedByItsCategoryAndTitleAndHasItsComRegistration()
    {
        // Every page type named by a ProvideObject attribute on PageRegistry.
        var registered = typeof(PageRegistry).GetCustomAttributes(typeof(Microsoft.VisualStudio.Shell.ProvideObjectAttribute), false)
            .Cast<Microsoft.VisualStudio.Shell.ProvideObjectAttribute>().Select(a => a.ObjectType).ToList();

        foreach (var entry in PageRegistry.PageTypesByName)
        {
            // Each page type must have a public parameterless constructor for Activator.
            var page = (ManagedPropertyPage)Activator.CreateInstance(entry.Value);
            var info = new Microsoft.VisualStudio.OLE.Interop.PROPPAGEINFO[1];
            page.GetPageInfo(info);
            page.CategoryTitle(0, out string category);

            // With no category the key is the title alone; otherwise it is "category\title".
            Assert.Equal(category == null ? info[0].pszTitle : category + "\\" + info[0].pszTitle, entry.Key);
            Assert.Contains(entry.Value, registered);
        }
        // The number of distinct registered types must equal the number of pages.
        Assert.Equal(PageRegistry.PageTypesByName.Count, registered.Distinct().Count());
    }
}
