/*
 * Keeps a list of Android platforms loaded from a resource, and maps it to NDK versions and to the
 * platform folders found in an SDK. The constructor fills the list once. The lookups and the
 * Platforms property read that same list, and GetInstalledPlatforms also sets a flag on its
 * entries.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Android;
using System.Windows.Controls;
using System.IO;


public class AndroidPlatformCatalog
{
    List<AndroidPlatformInfo> _platforms = new List<AndroidPlatformInfo>();

    public AndroidPlatformCatalog()
    {
        try
        {
            // A null result or any load exception leaves an empty list and shows an error, so
            // later lookups simply match nothing.
            _platforms = AndroidResourcePaths.AndroidPlatformsResource.Load();
            if (_platforms == null)
                throw new Exception();
        }
        catch
        {
            _platforms = new List<AndroidPlatformInfo>();
            Dialogs2.ShowError("Cannot load " + AndroidResourcePaths.AndroidPlatformsResource.FileName + ". Please check your installation.");
        }
    }

    public int GetNdkVersion(int sdkVersion, bool returnSdkVersionIfUnknown = false)
    {
        foreach (AndroidPlatformInfo platform in _platforms)
        {
            if (platform.SDKVersion == sdkVersion)
                return platform.NDKVersion;
        }
        
        // For an SDK version missing from the list, a call with the flag set gives 30 for 30;
        // without the flag it gives 0.
        if (!returnSdkVersionIfUnknown)
            return 0;
        else
            return sdkVersion;
    }

    public List<AndroidPlatformInfo> GetInstalledPlatforms(string sdkDir)
    {
        List<AndroidPlatformInfo> result = new List<AndroidPlatformInfo>();

        foreach (string platformDir in Directory.GetDirectories(Path.Combine(sdkDir, "platforms")))
        {
            // The folder name is lowercased before an exact comparison, so only lowercase catalog
            // names can match. The old-style name is tried before the new-style one.
            string dir = Path.GetFileName(platformDir).ToLower();
            foreach (AndroidPlatformInfo platform in _platforms)
            {
                if (dir == platform.DirectoryName)
                {
                    result.Add(platform);
                    break;
                }
                else if (dir == platform.NewStyleDirectoryName)
                {
                    // The flag is set on the shared catalog entry, so it stays set for later
                    // callers.
                    platform.MatchedByNewStyleDirectoryName = true;
                    result.Add(platform);
                    break;
                }
            }
        }

        return result;
    }

    public IEnumerable<AndroidPlatformInfo> Platforms
    {
        get
        {
            return _platforms;
        }
    }

}
