/*
 * Checks how WindowsProjectSubsystem.ApplyState writes synchronized directories back to the
 * property sheet that SettingsStore2 stores for a project. Saved Project entries stay first and
 * every saved Device entry is dropped. Incoming Device entries are appended in order, keeping
 * their ID or getting a new GUID when it is null, while incoming Project entries are ignored. A
 * second settings file with no stored sheet gets none written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

public class WindowsProjectSubsystemTests
{
    /// <summary>
    /// The id may be null, which is how entries without an ID are built.
    /// </summary>
    static SynchronizedDirectory Dir(string id, SyncSourceTypes source, string local)
    {
        return new SynchronizedDirectory { UniqueID = id, Source = source, TransferAction = new VisualGDBProjectHelpers.SourceTransferAction { LocalDirectory = local } };
    }

    [Fact]
    public void DeviceDirectoriesReplaceSavedOnesWithTheirIDAndOtherIDsAreDropped()
    {
        string dir = Path.Combine(Path.GetTempPath(), "wps-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new LinuxProjectSubsystemSettings() };
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                // Seeds the stored sheet with two Device entries and one Project entry.
                SettingsStore2.OverrideXMLSettings(context, new VisualGDBPropertySheet
                {
                    SynchronizedDirectories = new List<SynchronizedDirectory> { Dir("a", SyncSourceTypes.Device, "old-a"), Dir("b", SyncSourceTypes.Device, "old-b"), Dir(null, SyncSourceTypes.Project, "kept") },
                });

                var subsystem = new WindowsProjectSubsystem(context, new LinuxProjectSubsystemSettings());
                var state = (SyncState)subsystem.CreateState();
                state.Project = context;
                // "b" arrives as a Project entry, so the saved Device "b" has no Device
                // replacement and is dropped.
                state.Directories = new List<SynchronizedDirectory> { Dir("a", SyncSourceTypes.Device, "new-a"), Dir("b", SyncSourceTypes.Project, "ignored-b"), Dir(null, SyncSourceTypes.Device, "new") };
                subsystem.ApplyState(new BuildManager { Context = context }, state);

                var saved = SettingsStore2.GetXMLSettings(context).SynchronizedDirectories;
                // Resulting order: kept (saved Project), new-a, then new.
                Assert.Equal(new[] { "kept", "new-a", "new" }, saved.Select(d => d.TransferAction.LocalDirectory).ToArray());
                Assert.Equal("a", saved[1].UniqueID);
                // The entry sent with a null ID is saved with a freshly generated GUID.
                Assert.True(Guid.TryParse(saved[2].UniqueID, out _));
            }

            var other = new VisualGDBProjectSettings2(Path.Combine(dir, "other.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings() };
            using (var context = new PathSegments(other, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                var subsystem = new WindowsProjectSubsystem(context, new LinuxProjectSubsystemSettings());
                subsystem.ApplyState(new BuildManager { Context = context }, new SyncState { Project = context, Directories = new List<SynchronizedDirectory> { Dir(null, SyncSourceTypes.Device, "x") } });
                // Nothing was stored for this file before, and applying state does not create a
                // sheet.
                Assert.Null(SettingsStore2.GetXMLSettings(context));
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
