/*
 * Builds a C/C++ editor adapter over project objects created without constructors, sets by
 * reflection only the fields its annotation source needs, and counts its change notifications.
 * Registering a provider, a provider refresh and the suspend command each raise one change. While
 * annotations are suspended the provider is not queried. Sending the same command again resumes
 * them, and the next adornment check queries the provider once.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using CppProjectEngine.Annotations;
using Xunit;

public class EditorAnnotationTests
{
    class Provider : IAnnotationProvider2
    {
        /// <summary>
        /// Counts GetAnnotations calls, so the test can tell whether the provider was asked while
        /// annotations were suspended.
        /// </summary>
        public int Queries;
        public event Action Refreshed;
        public CodeAnnotationSet GetAnnotations(string path) { Queries++; return default(CodeAnnotationSet); }
        public void Refresh() => Refreshed?.Invoke();
    }

    /// <summary>
    /// The code annotations over an open C/C++ file's lines (016's CppEditorAdapter.Annotations, the
    /// file's EditorAnnotationSource): a listener hears the host's providers register and refresh
    /// until it leaves, the editor's "suspend annotations" command tells it too, and suspended
    /// annotations are not asked of the providers.
    /// </summary>
    [Fact]
    public void ListenersFollowTheProvidersAndTheSuspendCommand()
    {
        var host = new PathUtilities2();
        // GetUninitializedObject runs no constructor, so only the fields set next hold values.
        var codeSense = (ProjectCodeSense)FormatterServices.GetUninitializedObject(typeof(ProjectCodeSense));
        typeof(ProjectCodeSense).GetField("Host").SetValue(codeSense, host);
        var file = (EditorContext)FormatterServices.GetUninitializedObject(typeof(EditorContext));
        typeof(EditorContext).GetField("CodeSense").SetValue(file, codeSense);
        typeof(EditorContext).GetField("FilePath").SetValue(file, "/p/main.c");
        // The private lock object has to be supplied because no constructor ran to create it.
        typeof(EditorContext).GetField("_Lock", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(file, new object());
        var editor = new CppEditorAdapter(null, file);

        int changes = 0;
        Action listener = () => changes++;
        editor.Annotations.AddChangedHandler(listener);
        var provider = new Provider();
        using (host.RegisterAnnotationProvider(provider))
        {
            Assert.Equal(1, changes);
            provider.Refresh();
            Assert.Equal(2, changes);

            // Sending this command id switches the suspend setting on, as the next assertion
            // shows.
            editor.ExecuteCommand(null, ExecCommandId.Walk_Disassembly_Here, 0, IntPtr.Zero, IntPtr.Zero);
            Assert.True(host.Settings.CodeJumps.SuspendAnnotations);
            Assert.Equal(3, changes);
            Assert.False(editor.Annotations.HasOverLineAdornments());
            // Zero queries means the adornment check above did not ask the provider while
            // annotations were suspended.
            Assert.Equal(0, provider.Queries);

            editor.ExecuteCommand(null, ExecCommandId.Walk_Disassembly_Here, 0, IntPtr.Zero, IntPtr.Zero);
            Assert.False(editor.Annotations.HasOverLineAdornments());
            // The same command again switches the setting back, and the check now queries the
            // provider once; its default set gives no adornments.
            Assert.Equal(1, provider.Queries);

            editor.Annotations.RemoveChangedHandler(listener);
            provider.Refresh();
            Assert.Equal(4, changes);
        }
    }
}
