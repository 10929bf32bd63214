/*
 * Tests a PropertySet built from a parsed property tree and bound to a makefile on disk. The
 * unknown statement type "link" is reported and left out. The reference "@srcdirs" yields the same
 * object as "srcdirs". Edits made inside BeginUpdate are written back to the file, with absolute
 * include paths going to the _ABS variable. Release leaves the set invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.PropertyEngine;
using Xunit;

public class PropertySetTests
{
    // The makefiles of a component, read and edited on disk.
    class Makefiles : FileDocumentServices, IQueryBuilder, IStatementFactory<SettingNode, BuildEnvironment4>
    {
        public IStatementList<SettingNode, BuildEnvironment4> CreateStatement(string path) => new SourceTokenProvider(this, new FileLocation(path));
        public string BuildText(FileLocation location) => throw new NotSupportedException();
        public void Filter(Func<AnalysisResult, bool> predicate) => throw new NotSupportedException();
        public void Append(FileLocation location, bool force = false) => throw new NotSupportedException();
        public string Label => null;
        public IEditorState Compile(FileLocation location) => throw new NotSupportedException();
    }

    [Fact]
    public void ComponentPropertiesReadAndEditTheMakefile()
    {
        // GetTempFileName creates the file, which is then overwritten with two assignments.
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "COMPONENT_SRCDIRS += src\nCOMPONENT_ADD_INCLUDEDIRS += include\n");
            // Tab depth sets the nesting: group Component, subgroup Sources, then entries with
            // their IDs in brackets.
            var rules = new PropertyTreeParser(new HashSet<string> { "ESPIDF" }, new PassThroughVariableResolver()).ParseText(string.Join("\n",
                "Component",
                "\tSources",
                "\t\tSource directories[srcdirs]: set(COMPONENT_SRCDIRS)",
                "\t\tInclude directories[incdirs]: absrel(COMPONENT_ADD_INCLUDEDIRS_ABS COMPONENT_ADD_INCLUDEDIRS)",
                "\t\tSources[sources] = @srcdirs",
                "\t\tLibraries[libs]: link(COMPONENT_ADD_LDFLAGS)"));
            // The statement's backtrace carries the makefile path; it is the only place the test
            // supplies it.
            var logger = new IRewriteLogger { Statement = new StatementReference { Backtrace = new TargetBacktraceEntry { RawFilePath = file } } };

            PropertySet properties = rules.CreateProperties(logger, new Makefiles(), null, new ComponentEditors(), null);

            // The "Libraries" line with link(...) gives this single message, and it is missing
            // from the group below.
            Assert.Equal("Unknown statement type: link", properties.ParserSettings.Single().Message);
            Assert.Equal(new[] { "Source directories", "Include directories", "Sources" }, properties.FindGroup("Component\\Sources").Values.Select(v => v.Name).ToArray());
            var sources = (VariableModel.IRegistry)properties.FindProperty("srcdirs", true);
            // "sources" was defined as "@srcdirs", and both IDs yield one and the same object.
            Assert.Same(sources, properties.FindProperty("sources", true));
            // Read from the current makefile: one "src".
            Assert.Equal(new[] { "src" }, sources.Entries.Select(e => e.Label2).ToArray());

            using (properties.BeginUpdate())
            {
                sources.Load(new[] { "src", "lib" });
                ((VariableModel.IRegistry)properties.FindProperty("incdirs", true)).Load(new[] { "include", "/opt/sdk/include" });
            }

            // "lib" is appended to the existing SRCDIRS line; relative "include" stays put, and
            // absolute "/opt/sdk/include" goes to a new _ABS line. Line endings are normalized
            // before comparing.
            Assert.Equal("COMPONENT_SRCDIRS += src lib\nCOMPONENT_ADD_INCLUDEDIRS += include\nCOMPONENT_ADD_INCLUDEDIRS_ABS += /opt/sdk/include\n", File.ReadAllText(file).Replace("\r\n", "\n"));
            Assert.True(properties.IsValid());
            properties.Release();
            // After Release the set is no longer valid.
            Assert.False(properties.IsValid());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
