/*
 * Provides per-probe tags keyed by the USB device's serial number. On the primary platform, tags
 * are kept as values under a writable registry key; on any other platform, a store that keeps
 * nothing is returned, so GetTag always gives null there.
 */
using System;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build;

public static class TagStorageFactory
{
    internal static IDebugTagStore Create()
    {
        if (Platform2.IsPrimaryPlatform)
            return new RegistryDebugTagStore();
        return new NullDebugTagStore();
    }

    class RegistryDebugTagStore : IDebugTagStore
    {
        private readonly RegistryKey _Key;
        public RegistryDebugTagStore()
        {
            _Key = AppHost.OpenRegistryKey(@"Preferences\Embedded\DebugInterfaceTags", true);
        }

        public void SetTag(BSPEngine.USBDeviceReference edt, string newTag)
        {
            // The serial is sanitized into an identifier to form the value name; a device whose
            // sanitized serial is empty cannot hold a tag, so the call does nothing.
            var serial = NativePath.SanitizeName(edt.SerialNumber, NativePath.SanitizeOptions.Identifier);
            if (String.IsNullOrEmpty(serial))
                return;

            // An empty or null tag removes the stored value, and an absent value is not an error.
            if (string.IsNullOrEmpty(newTag))
                _Key.DeleteValue(serial, false);
            else
                _Key.SetValue(serial, newTag);
        }

        public string GetTag(BSPEngine.USBDeviceReference edt)
        {
            var serial = NativePath.SanitizeName(edt.SerialNumber, NativePath.SanitizeOptions.Identifier);
            if (String.IsNullOrEmpty(serial))
                return null;
            // A missing value, or one stored as a non-string type, yields null.
            return _Key.GetValue(serial) as string;
        }
    }

    class NullDebugTagStore : IDebugTagStore
    {
        public string GetTag(BSPEngine.USBDeviceReference edt)
        {
            return null;
        }

        public void SetTag(BSPEngine.USBDeviceReference edt, string newTag)
        {
        }
    }
}
