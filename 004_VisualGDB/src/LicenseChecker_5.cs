/*
 * Activates a license stored in the registry and reports the result as a short message string.
 * CheckLicense reads the 12-byte registration key and the floating mode. It then either opens a
 * floating session or loops on the activation server's reply, which can ask for a seat tag,
 * redirect to floating mode, or carry a trial key block or purchase data. StartFloatingSession
 * puts the key material into a LicenseManager field found by reflection. It registers the process
 * in a per-user shared memory table guarded by a named mutex, starts SessionServer.exe when no
 * live server is recorded, and passes the server's 4096-byte response back by reflection.
 * MessageDisplay shows any returned text with an icon chosen by its first character.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using Dravidor.GUI.Portable.Dialogs;

class LicenseChecker
{
    static string ActivationUrl { get { return new string(new char[] { 'h', 't', 't', 'p', 's', ':', '/', '/', 'l', 'i', 'c', 'e', 'n', 's', 'i', 'n', 'g', '.', 'e', 'x', 'a', 'm', 'p', 'l', 'e', '/', 's', 'p', 'l', 'm', '/', 'a', 'c', 't', 'i', 'v', 'a', 't', 'e', '.', 'p', 'h', 'p', '?', 'S', 'e', 'a', 't', 'I', 'D', '=', '{', '0', '}', '&', 'K', 'e', 'y', 'I', 'D', '=', '{', '1', '}' }); } }

    /// <summary>
    /// Its UTF-8 bytes are sent to the server, and every reply must start with them followed by a
    /// zero byte.
    /// </summary>
    public static string ProductCode { get { return new string(new char[] { 'S', 'P', 'L', 'M', 'H', 'D', 'R', 'v', '1', '0', '0' }); } }

    static string FloatingSessionStartedMessage { get { return new string(new char[] { 'i', 'F', 'l', 'o', 'a', 't', 'i', 'n', 'g', ' ', 'l', 'i', 'c', 'e', 'n', 's', 'e', ' ', 's', 'e', 's', 's', 'i', 'o', 'n', ' ', 'h', 'a', 's', ' ', 'b', 'e', 'e', 'n', ' ', 's', 't', 'a', 'r', 't', 'e', 'd', ' ', 's', 'u', 'c', 'c', 'e', 's', 's', 'f', 'u', 'l', 'l', 'y', '.' }); } }

#region Key Checking

    /// <summary>
    /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff" and an empty array
    /// gives an empty string.
    /// </summary>
    public static string ToHexString(byte[] a)
    {
        StringBuilder s = new StringBuilder();
        foreach (byte b in a)
            s.AppendFormat("{0:x2}", b);
        return s.ToString();
    }

    /// <summary>
    /// Named mutex that serializes the processes reading or writing the shared session mapping in
    /// StartFloatingSession.
    /// </summary>
    private static Mutex SessionMutex = new Mutex(false, "374B9651-75E2-4C4A-836F-FBDC8AA09F88");

    /// <summary>
    /// Treats 0 as an empty slot. An unknown PID makes GetProcessById throw, and that or any other
    /// query error also counts as not alive.
    /// </summary>
    static bool IsProcessAlive(int a)
    {
        try
        {
            if (a == 0)
                return false;
            Process p = Process.GetProcessById(a);
            if (p == null)
                return false;
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }
    #endregion

    public LicenseChecker()
    {
        // Closing the key input window reruns the check, and a null result means there is nothing
        // to show.
        VisualGDB.WPF.Licensing.KeyInputWindow.GlobalFormClosed = delegate
        {
            string key = CheckLicense();
            if (key != null)
                MessageDisplay.ShowMessage(key);
        };
    }
    
    /// <summary>
    /// a and b are XORed byte by byte with the 16-byte GUID, so neither may be longer than 16
    /// bytes. u shows the server window instead of hiding it.
    /// </summary>
    string StartFloatingSession(byte[] a, byte[] b, bool u)
    {
        const uint PageReadWrite = 4;
        const uint FileMapReadWrite = 6;

        byte[] d = null;
        object t = null;
        // Matches the private static field by the shape of its type, not its name: the type's
        // first five public fields must be Guid, DateTime, the type itself and two byte arrays.
        // The next two lines give a and b unmodified to those byte[] fields. If nothing matches, d
        // stays null and the XOR below throws.
        foreach (var v in typeof(LicenseManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
        {
            var l = v.FieldType;
            FieldInfo[] r = l.GetFields();
            if (r.Select(fi => fi.FieldType).Take(5).SequenceEqual(new[] { typeof(Guid), typeof(DateTime), l, typeof(byte[]), typeof(byte[]) }))
            {
                t = v.GetValue(null);
                FieldInfo[] n = l.GetFields().Skip(3).ToArray();
                n[0].SetValue(t, a);
                n[1].SetValue(t, b);
                Guid g = (Guid)l.GetFields()[0].GetValue(v.GetValue(null));
                d = g.ToByteArray();
                break;
            }
        }
        byte[] o = new byte[a.Length];
        byte[] p = new byte[b.Length];
        for (int i = 0; i < o.Length; i++)
            o[i] = (byte)(a[i] ^ d[i]);
        for (int i = 0; i < p.Length; i++)
            p[i] = (byte)(b[i] ^ d[i]);
        // The layout is masked a, the raw GUID, masked b, then the four bytes of the constant.
        byte[] f = o.Concat(d).Concat(p).Concat(BitConverter.GetBytes(100794369)).ToArray();
        byte[] test = new byte[5];
        new Random().NextBytes(test);
        // Each byte is XORed with the complement of a repeating 5-byte random mask, so f[7] uses
        // ~test[2]. The mask is appended after f in the server argument.
        for (int i = 0; i < f.Length; i++)
            f[i] = (byte)(f[i] ^ ~test[i % test.Length]);
        byte[] x = null;
        try
        {
            // The mutex is held until the response is copied, including the wait of up to 30
            // seconds for the server, so other processes block here meanwhile.
            SessionMutex.WaitOne();
            // 70144 = 512 + 4096 + 16384 * 4, so the response area at offset 512 and the j
            // four-byte PID slots at offset 4608 end exactly at the mapping's end.
            uint c = 70144;
            int j = 16384;
            string name = NativePath.SanitizeName("VisualGDB_" + Environment.UserName + "_", NativePath.SanitizeOptions.Identifier);
            using (var handle = NativeFileMapping.CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PageReadWrite, 0, c, name))
            {
                IntPtr pointer = NativeFileMapping.MapViewOfFile(handle, FileMapReadWrite, 0, 0, UIntPtr.Zero);
                if (pointer == IntPtr.Zero)
                    throw new Exception("Failed to communicate to the session server");
                try
                {
                    IntPtr sp = new IntPtr(pointer.ToInt64() + 512 + 4096);
                    IntPtr rs = new IntPtr(pointer.ToInt64() + 512);
                    int k = Process.GetCurrentProcess().Id;
                    // Slot 0 holds the server's PID. The loop stops at the first slot that already
                    // holds this process, or that holds a dead or zero PID, which it claims. If
                    // every slot holds a live other process, nothing is written.
                    for (int i = 1; i < j; i++)
                    {
                        int pid = Marshal.ReadInt32(sp, i * 4);
                        if (pid == k)
                            break;
                        if (!IsProcessAlive(pid))
                        {
                            Marshal.WriteInt32(sp, i * 4, k);
                            break;
                        }
                    }
                    // With no live PID in slot 0, a server is started from the executing
                    // assembly's directory, given the masked blob plus mask, the mapping name and
                    // a fixed label.
                    if (!IsProcessAlive(Marshal.ReadInt32(sp)))
                    {
                        Process server = Process.Start(new ProcessStartInfo()
                        {
                            FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SessionServer.exe"),
                            Arguments = ToHexString(f.Concat(test).ToArray()) + " " + name + " " + "VisualGDB",
                            WindowStyle = u ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                        });
                        DateTime t1 = DateTime.Now;
                        // Spins without sleeping until slot 0 becomes nonzero. If the server exits
                        // first, the loop ends and the response area is read as it stands.
                        while (Marshal.ReadInt32(sp) == 0 && !server.HasExited)
                        {
                            if ((DateTime.Now - t1).TotalSeconds > 30)
                                throw new Exception("Timed out waiting for the session server");
                        }
                    }
                    x = new byte[4096];
                    Marshal.Copy(rs, x, 0, 4096);
                }
                finally
                {
                    NativeFileMapping.UnmapViewOfFile(pointer);
                }
            }
        }
        finally
        {
            SessionMutex.ReleaseMutex();
        }
        // Runs after the mutex is released. Exceptions raised inside arrive wrapped in
        // TargetInvocationException.
        t.GetType().GetMethods()[0].Invoke(t, new object[] { x });
        return FloatingSessionStartedMessage;
    }

    /// <summary>
    /// Returns null when no usable registration key exists. Otherwise it returns a message whose
    /// first character selects the icon in MessageDisplay, and every exception becomes an 'e'
    /// message.
    /// </summary>
    public string CheckLicense()
    {
        int m = 0;
        RegistryKey k = null;
        byte[] r;
        try
        {
            k = AppHost.OpenRegistryKey(true);
            r = k.GetValue("RegistrationKey") as byte[];
            // A missing value leaves r null, and the Length access then throws, which the catch
            // also turns into null.
            if (r.Length != 12)
                return null;
            m = (k.GetValue("FloatingMode") as int? ?? 0);
        }
        catch
        {
            return null;
        }
        try
        {
            MachineFingerprint t1 = new MachineFingerprint();
            ChallengeCipher t2 = new ChallengeCipher((byte[])KeyHolder.n, t1.Fingerprint);
            // Only the first 8 of the 12 stored bytes are sent as the key.
            Array.Resize(ref r, 8);
            byte[] p = Encoding.UTF8.GetBytes(ProductCode);
            RegistryKey keyBase = AppHost.OpenRegistryKey(true);
            string seatTag = keyBase.GetValue("Tag") as string;
            // Mode 2 shows the session server window, and any other nonzero mode hides it.
            if (m != 0)
            {
                return StartFloatingSession(t2.h(), r, m == 2);
            }

            byte[] x = null;
            for (; ; )
            {
                x = LicenseKeyFetcher.FetchLicenseKey(ActivationUrl, null, ToHexString(t2.h()), ToHexString(r), 1000, null, seatTag, p);
                if (x == null)
                    throw new OperationCanceledException();
                // A reply is the product code, a zero byte, then a type byte: 'T' for a text
                // reply, 'A' or 'a' for purchase data.
                if (x.Length <= p.Length || x[p.Length] != 0)
                    throw new Exception("Invalid response from server");
                for (int i = 0; i < p.Length; i++)
                    if (x[i] != p[i])
                        throw new Exception("Invalid response from server");
                if (x[p.Length + 1] == 'T')
                {
                    // The next byte is a day count from 0 to 255. The text runs from p.Length + 3
                    // to the first zero byte, or to the reply's end capped at 2048 if there is
                    // none.
                    int d = x[p.Length + 2];
                    int sep = p.Length + 3;
                    int end = Math.Min(x.Length, 2048);
                    for (int i = sep; i < x.Length; i++)
                    {
                        if (x[i] == '\0')
                        {
                            end = i;
                            break;
                        }
                    }

                    string e = Encoding.UTF8.GetString(x, sep, end - sep);
                    const string seatTagPrefix = "e$SeatTagRequired:";
                    // Shows a dialog prefilled with the saved tag or the machine name, stores the
                    // answer and repeats the request. Cancelling ends as an 'e' message.
                    if (e.StartsWith(seatTagPrefix))
                    {
                        using (SeatTagDialog f = new SeatTagDialog(e.Substring(seatTagPrefix.Length).Trim(), string.IsNullOrEmpty(seatTag) ? Environment.MachineName : seatTag))
                        {
                            if (f.o() != System.Windows.Forms.DialogResult.OK)
                                throw new OperationCanceledException();
                            seatTag = f.e;
                            keyBase.SetValue("Tag", seatTag);
                        }
                        continue;
                    }

                    // Stores floating mode, so later checks go straight to a hidden session.
                    if (e.StartsWith("e$FloatingLicense:"))
                    {
                        k.SetValue("FloatingMode", 1);
                        return StartFloatingSession(t2.h(), r, false);
                    }
                    // For example, d = 30 sets expiry 30 days from now, and the bytes after the
                    // text's terminator must then form a key block of whole 128-byte units. d = 0
                    // marks the license expired instead.
                    LicenseExpiry.ExpirationDate = DateTime.Now.AddDays(d);
                    if (d != 0)
                    {
                        byte[] v = new byte[x.Length - end - 1];
                        for (int i = end + 1; i < x.Length; i++)
                            v[i - end - 1] = x[i];
                        x = v;
                        if (x.Length % 128 != 0)
                            throw new Exception("Invalid trial key block");

                        KeyHolder.p.g(x);
                        LicenseWriter.b(KeyHolder.p);
                        LicenseManager.Instance.a1();
                    }
                    else
                        LicenseExpiry.MarkExpired();
                    return e;
                }
                
                if (x[p.Length + 1] == 'A' || x[p.Length + 1] == 'a')
                {
                    // 'a' carries a 4-byte support value after the type byte. With the 11-byte
                    // product code, data starts at index 13 for 'A' and 17 for 'a'.
                    int extra = 0;
                    if (x[p.Length + 1] == 'a')
                    {
                        int support = BitConverter.ToInt32(x, p.Length + 2);
                        keyBase.SetValue("Support", support);
                        extra += 4;
                    }

                    byte[] data = new byte[x.Length - p.Length - 2 - extra];
                    for (int i = p.Length + 2 + extra; i < x.Length; i++)
                        data[i - p.Length - 2 - extra] = x[i];
                    LicenseManager.Instance.z(data);
                    LicenseManager.Instance.s(true);

                    return "iThank you for purchasing VisualGDB.";
                }
                return "eInvalid server response";
            }
        }
        catch (Exception ex)
        {
            // Failures inside the reflective call in StartFloatingSession arrive wrapped, so the
            // inner message is reported.
            if (ex is TargetInvocationException)
                return "e" + ((TargetInvocationException)ex).InnerException.Message;
            return "e" + ex.Message;
        }
    }
}

class MessageDisplay
{
    /// <summary>
    /// Expects at least one character: the first picks the icon (i, w, q, e, anything else none),
    /// and only the rest is displayed.
    /// </summary>
    public static void ShowMessage(string key)
    {
        Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType y = Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.None;
        switch (key[0])
        {
            case 'i':
                y = Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Info;
                break;
            case 'w':
                y = Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Warning;
                break;
            case 'q':
                y = Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question;
                break;
            case 'e':
                y = Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Error;
                break;
        }
        AppHost.GUIService.MessageBoxes.Show(key.Substring(1), y);
    }
}
