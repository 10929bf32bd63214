/*
 * Builds a key-request string by appending query parameters to the given domain, then runs the
 * fetch on a background thread and returns the resulting bytes. Non-interactive sessions simply
 * wait for that thread; interactive ones fall back to a dialog and then save any returned checkout
 * features to the registry.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Win32;
using VisualGDB.WPF.Licensing;

internal class LicenseKeyFetcher
{
    private const string VersionParameter = "&Version=";
    private const string ProductParameter = "&Product=VisualGDB";
    private const string ProductVersion = "6.2.1";

    public static byte[] FetchLicenseKey(string domain, NameValueCollection fields, string algCookie, string type, int timeout, string existingKey, string cause, byte[] input)
    {
        if (!string.IsNullOrEmpty(existingKey))
            domain += "&ek=" + existingKey;

        domain += VersionParameter + ProductVersion;
        domain += ProductParameter;

        if (!string.IsNullOrEmpty(cause))
            domain += "&SeatTag=" + System.Web.HttpUtility.UrlEncode(cause);

        var controller = new KeyFetchWindow.ControllerImpl(domain, fields, algCookie, type, input);
        Thread thr = controller.StartFetchingThread();

        // Without an interactive host, this waits with no timeout and returns before any dialog or
        // registry write.
        if (!AppHost.ActionRunner.IsInteractive)
        {
            Console.WriteLine("Fetching key...");
            thr.Join();
            return controller.Result;
        }

        // Waits up to timeout milliseconds; the dialog also appears when the thread finished but
        // produced a null result.
        if (!thr.Join(timeout) || controller.Result == null)
        {
            AppHost.Invoke(() => AppHost.ShowDialog(new KeyFetchWindow(controller)));
        }

        RegistryKey CUKey = AppHost.OpenRegistryKey(true);

        // Skipped when the registry key cannot be opened or the fetch returned no checkout
        // features.
        if (CUKey != null && controller.CheckoutFeatures != null)
            CUKey.SetValue("CheckoutFeatures", controller.CheckoutFeatures);

        return controller.Result;
    }
}
