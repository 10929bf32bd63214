/*
 * Finds a file path for each reconfiguration tool of a project importer and returns them keyed by
 * tool ID. A path remembered in the importer's registry key is reused while the file exists;
 * otherwise the tool tries detection, and failing that the user picks the file.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using System.IO;

public static class ProjectToolLocations
{
    public static Microsoft.Win32.RegistryKey OpenImporterSettingsKey(IReconfigurableProjectImporter i)
    {
        return AppHost.OpenRegistryKey(@"Settings\EmbeddedProjectConfigurators\" + i.UniqueID, true);
    }

    public static Dictionary<string, string> GetToolLocations(IReconfigurableProjectImporter i)
    {
        // One key serves every tool and is disposed after the loop.
        using (var key = OpenImporterSettingsKey(i))
        {
            Dictionary<string,string> rt = new Dictionary<string,string>();
            foreach(var t in i.ReconfigurationTools)
                rt[t.ID] = ResolveToolLocation(t, key);
            return rt;
        }
    }

    public static string ResolveToolLocation(BSPEngine.ProjectReconfigurationTool i, Microsoft.Win32.RegistryKey key)
    {
        //Check if the location had been saved in order to provide a better default
        string location = key.GetValue(i.ID) as string;
        if (string.IsNullOrEmpty(location) || !File.Exists(location))
        {
          try
          {
            // Detection errors are swallowed so the file dialog is still offered.
            location = i.TryDetectLocation(AppHost.o1());
          }
          catch
          {
          }
        }

        if (string.IsNullOrEmpty(location) || !File.Exists(location))
        {
          location = AppHost.GUIService.CommonDialogs.ShowFileDialog(new Dravidor.GUI.Portable.Services.FileBrowseRequest(Dravidor.GUI.Portable.Services.FileDialogType.Open, "Locate " + i.Name, i.Filter));
          // Cancelling aborts GetToolLocations entirely, so no partial dictionary is returned.
          if (location == null)
            throw new OperationCanceledException();
          // Only dialog choices are saved; detected paths aren't, so detection reruns next time.
          key.SetValue(i.ID, location);
        }

        return location;
    }
}
