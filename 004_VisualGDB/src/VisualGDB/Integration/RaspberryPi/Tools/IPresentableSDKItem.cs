/*
 * Read-only view of an SDK item: its type, version and location text.
 */
using System;

namespace VisualGDB.Integration.RaspberryPi.Tools
{
    interface IPresentableSDKItem
    {
        PicoSdkManager.ItemType ItemType { get; }
        string Version { get; }
        string LocationText { get; }
    }
}
