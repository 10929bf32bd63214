/*
 * Both classes set Fingerprint to a 20-byte SHA-1 hash of a value read through reflection. A
 * HashSource is built with its first constructor and its first static field is read. The last
 * public instance method declared by that field's type is then called with no arguments, and its
 * result's text is hashed after a prefix. Any exception keeps the array the field started with.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

class MachineFingerprint
{
    static string Prefix { get { return new string(new char[] { 's', 'r', 'v', ':', '/', '/' }); } }

    public readonly byte[] Fingerprint = new byte[20];
    public MachineFingerprint()
    {
        try
        {
            object i = typeof(HashSource).GetConstructors()[0].Invoke(new object[0]);
            FieldInfo f = typeof(HashSource).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)[0];
            MethodInfo n = null;
            // The loop keeps only the last method that reflection lists, so the call depends on
            // that listing order.
            foreach (var m in f.FieldType.GetMethods(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance))
                n = m;
            // For a static field, GetValue ignores the instance it is given.
            var u = n.Invoke(f.GetValue(i), new object[0]);
            this.Fingerprint = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(Prefix + u.ToString()));
        }
        catch
        {
        }
    }
}

class SeatFingerprint
{
    public readonly byte[] Fingerprint = new byte[20];
    public SeatFingerprint()
    {
        try
        {
            object i = typeof(HashSource).GetConstructors()[0].Invoke(new object[0]);
            FieldInfo f = typeof(HashSource).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)[0];
            MethodInfo n = null;
            foreach (var m in f.FieldType.GetMethods(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance))
                n = m;
            var u = n.Invoke(f.GetValue(i), new object[0]);
            this.Fingerprint = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes("srv://" + u.ToString()));
        }
        catch
        {
        }
    }
}
