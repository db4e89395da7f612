/*
 * Reads the extended error that the Active Directory Service Interfaces library recorded for the
 * calling thread and returns it as one "provider:message" string.
 */
using System;
using System.Runtime.InteropServices;

namespace DorbeRex.Toolkit.Common
{
    public static class ActiveDSInvoke
    {
        [DllImport("activeds.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern int ADsGetLastError(ref int error,
            IntPtr errorbuf, int errorbuflen, IntPtr namebuf, int namebuflen);

        public static string GetExtendedError()
        {
            string strError = "";
            string prvName = "";
            IntPtr errbuf = (IntPtr)0;
            IntPtr namebuf = (IntPtr)0;
            int rtnerrval = 0;
            try
            {
                // Each 512-byte buffer holds 256 UTF-16 characters, matching the length of 256
                // passed for each buffer below.
                errbuf = Marshal.AllocHGlobal(512);
                namebuf = Marshal.AllocHGlobal(512);
                ADsGetLastError(ref rtnerrval, errbuf, 256, namebuf, 256);
                strError = Marshal.PtrToStringUni(errbuf);
                prvName = Marshal.PtrToStringUni(namebuf);
                return (prvName + ":" + strError);
            }
            finally
            {
                // Freeing in finally releases both unmanaged buffers even if the call or
                // conversion throws; a zero pointer means allocation never happened.
                if (errbuf != (IntPtr)0) Marshal.FreeHGlobal(errbuf);
                if (namebuf != (IntPtr)0) Marshal.FreeHGlobal(namebuf);
            }
        }
    }
}
