/*
 * Two COM and Visual Studio helpers. MessageFilter puts itself in front of the thread's previous
 * COM message filter and passes each callback on to it, with a few changes to the result.
 * AttributeRegistrationContext lets Visual Studio registration attributes write their keys and
 * values under a chosen registry key. Keys it creates are wrapped in RegistryKeyWrapper, so nested
 * subkeys also stay under that root.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Diagnostics;
using EnvDTE;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.VisualStudio.Shell;

internal class MessageFilter : IDisposable, IMessageFilter
{
    /// <summary>
    /// The filter that was installed before this one, to which every callback is delegated; null
    /// when there was none.
    /// </summary>
    private readonly IMessageFilter oldFilter;

    [return: MarshalAs(UnmanagedType.I4)]
    [DllImport("ole32", PreserveSig = true)]
    private static extern int CoRegisterMessageFilter(IMessageFilter newFilter, out IMessageFilter oldFilter);

    private bool disposed = false;

    const int SERVERCALL_ISHANDLED = 0, SERVERCALL_REJECTED = 1, SERVERCALL_RETRYLATER = 2;
    const int PENDINGMSG_WAITCALL = 0, PENDINGMSG_WAITNOPROCESS = 1, PENDINGMSG_WAITDEFPROCESS = 2;

    /// <summary>
    /// Maps the GUID of each public interface in the EnvDTE and EnvDTE80 assemblies to that
    /// interface's full name.
    /// </summary>
    Dictionary<Guid, string> dtiIntfIDs = new Dictionary<Guid, string>();

    public MessageFilter()
    {
        // Trying to get the current IOleMessageFilter by hijacking the
        // current Application message filter... not a good thing to do (or a short term one), I know.
        unchecked
        {
            Type t = typeof(System.Windows.Forms.Application).Assembly.GetType("System.Windows.Forms.Application+ThreadContext");
            PropertyInfo pi = t.GetProperty("ComponentManager", BindingFlags.Instance | BindingFlags.NonPublic);

            object cm = t.GetMethod("FromCurrent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[0]);
            pi.GetValue(cm, new object[0]);

            int hr = CoRegisterMessageFilter(this, out oldFilter);
            // When no filter was installed before, registering null removes this one again, so it
            // stays registered only when it has a previous filter to delegate to.
            if (oldFilter == null && hr >= 0)
            {
                IMessageFilter old;
                CoRegisterMessageFilter(null, out old);
            }
        }
        foreach (var ti in new[] { typeof(EnvDTE.DTE).Assembly.GetTypes(), typeof(EnvDTE80.DTE2).Assembly.GetTypes() }.SelectMany(x => x))
            if (ti.IsInterface && ti.IsPublic)
                dtiIntfIDs[ti.GUID] = ti.FullName;
    }

    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            IMessageFilter old;
            CoRegisterMessageFilter(oldFilter, out old);
        }
    }

    public int HandleInComingCall(int dwCallType, System.IntPtr threadIDCaller, int dwTickCount, System.IntPtr lpInterfaceInfo)
    {
        if (Globals.LogDebugInfo != 0)
        {
            // The COM INTERFACEINFO structure starts with an interface pointer, so the interface
            // ID sits one pointer size past its start.
            Guid realInterfaceID = (Guid)Marshal.PtrToStructure(lpInterfaceInfo + IntPtr.Size, typeof(Guid));
            // While debug logging is on, calls on the EnvDTE Debugger interface get
            // SERVERCALL_RETRYLATER (2), so the caller is told to retry later.
            if (realInterfaceID == typeof(EnvDTE.Debugger).GUID)
                return 2;
        }
        var rv = oldFilter != null ? oldFilter.HandleInComingCall(dwCallType, threadIDCaller, dwTickCount, lpInterfaceInfo) : 0;
        // Any other verdict from the previous filter, such as rejected (1) or retry later (2),
        // becomes SERVERCALL_ISHANDLED (0), so the call is always accepted.
        if (rv != 0)
            rv = 0;
        return rv;
    }

    public int RetryRejectedCall(IntPtr threadIDCallee, int dwTickCount, int dwRejectType)
    {
        // With no previous filter, -1 tells COM to cancel the rejected call instead of retrying
        // it.
        return oldFilter != null ? oldFilter.RetryRejectedCall(threadIDCallee, dwTickCount, dwRejectType) : -1;
    }

    public int MessagePending(IntPtr threadIDCallee, int dwTickCount, int dwPendingType)
    {
        // With no previous filter, 2 is PENDINGMSG_WAITDEFPROCESS.
        return oldFilter != null ? oldFilter.MessagePending(threadIDCallee, dwTickCount, dwPendingType) : 2;
    }
}

internal class AttributeRegistrationContext : Microsoft.VisualStudio.Shell.RegistrationAttribute.RegistrationContext
{
    private class RegistryKeyWrapper : Microsoft.VisualStudio.Shell.RegistrationAttribute.Key
    {
        Microsoft.Win32.RegistryKey k;
        public RegistryKeyWrapper(Microsoft.Win32.RegistryKey reg)
        {
            k = reg;
        }

        public override void Close()
        {
            k.Close();
        }

        public override Microsoft.VisualStudio.Shell.RegistrationAttribute.Key CreateSubkey(string name)
        {
            return new RegistryKeyWrapper(k.CreateSubKey(name));
        }

        public override void SetValue(string name, object value)
        {
            // RegistryKey.SetValue stores only Int32 and Int64 as numbers and writes other types
            // as strings. Widening a short to int makes it a DWORD, so 5 is stored as the number
            // 5, not the text "5".
            if (value is short)
                value = (int)(short)value;
            k.SetValue(name, value);
        }
    }

    public AttributeRegistrationContext(Microsoft.Win32.RegistryKey reg, Type type, TextWriter writer)
    {
        k = reg;
        t = type;
        w = writer;
    }
    Type t;
    TextWriter w;
    Microsoft.Win32.RegistryKey k;
    public override string ComponentPath
    {
        get { return t.Assembly.Location; }
    }

    public override string ComponentFolder
    {
        get { return Path.GetDirectoryName(t.Assembly.Location); }
    }

    public override Type ComponentType
    {
        get { return t; }
    }

    /// <summary>
    /// Paths are created below the key given to the constructor, not under a registry hive root.
    /// </summary>
    public override Microsoft.VisualStudio.Shell.RegistrationAttribute.Key CreateKey(string path)
    {
        return new RegistryKeyWrapper(k.CreateSubKey(path));
    }

    public override string EscapePath(string path)
    {
        return path;
    }
    string mscoree;
    public override string MSCorEEPath
    {
        get {
            // The path is worked out once and then cached.
            if (mscoree != null)
                return mscoree;
            string setupPath = "mscoree.dll";
            string gacPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mscoree.dll");
            try
            {
                // If mscoree.dll is loaded in this process, its real file path replaces the
                // default System32 path. If the module list cannot be read, the default is kept.
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (String.Compare(module.ModuleName, setupPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        gacPath = module.FileName;
                        break;
                    }
                }
            }
            catch (Exception) { }
            mscoree = gacPath;
            return gacPath;
        }
    }

    public override TextWriter Log
    {
        get { return w; }
    }

    public override Microsoft.VisualStudio.Shell.RegistrationMethod RegistrationMethod
    {
        get { return Microsoft.VisualStudio.Shell.RegistrationMethod.CodeBase; }
    }

    public override string RootFolder
    {
        get { throw new Exception("RootFolder not implemented!"); }
    }

    public override void RemoveKey(string keyName)
    {
        k.DeleteSubKeyTree(keyName);
    }

    public override void RemoveKeyIfEmpty(string keyName)
    {
        // Passing false means a missing key is not an error. A key that still has subkeys makes
        // DeleteSubKey throw.
        k.DeleteSubKey(keyName, false);
    }

    public override void RemoveValue(string keyName, string valueName)
    {
        // The key is opened writable so the value can be deleted. A missing key is skipped, and
        // any failure is swallowed.
        try { using (var x = k.OpenSubKey(keyName, true)) { if (x != null) x.DeleteValue(valueName); } }
        catch (Exception) { }

    }
}
