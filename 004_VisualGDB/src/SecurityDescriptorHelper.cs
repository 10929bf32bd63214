/*
 * Turns a native security descriptor pointer into a managed FileSecurity object. It validates the
 * descriptor, reads its length, and copies that many bytes into the binary form that FileSecurity
 * accepts.
 */
using System;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Management;
using System.Management.Instrumentation;
using System.Security.Principal;

class SecurityDescriptorHelper
{
    [DllImport("Advapi32.dll", SetLastError = true)]
    extern static bool MakeSelfRelativeSD
        (
            IntPtr lpSelfRelativeSD,
            byte[] lpBuffer,
            ref int lpdwBufferLength
        );
    [DllImport("Advapi32.dll", SetLastError = false)]
    extern static bool IsValidSecurityDescriptor(IntPtr pSecurityDescriptor);

    [DllImport("Advapi32.dll", SetLastError = false)]
    extern static int GetSecurityDescriptorLength(IntPtr pSecurityDescriptor);

    public static FileSecurity FileSecurityFromDescriptor(IntPtr psec)
    {
        // The validity check throws before GetSecurityDescriptorLength and Marshal.Copy can read
        // an invalid structure.
        if (!IsValidSecurityDescriptor(psec))
            throw new InvalidOperationException("Invalid security descriptor");

        // The reported length sets how many bytes are copied from the pointer.
        int sdlen = GetSecurityDescriptorLength(psec);
        var arr = new byte[sdlen];
        Marshal.Copy(psec, arr, 0, sdlen);
        var sec = new FileSecurity();
        sec.SetSecurityDescriptorBinaryForm(arr);
        return sec;
    }
}
