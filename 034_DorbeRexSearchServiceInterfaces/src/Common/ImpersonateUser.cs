using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Runs the calling thread as a Windows domain account ("DOMAIN\user") until undone. It needs
    /// the Windows logon API; where that is missing the logon fails with an exception.
    /// </summary>
    public class ImpersonateUser
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private WindowsImpersonationContext _context;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public void ImpersonateValidUser(string account, string password)
        {
            var parts = account.Split('\\');
            if (!LogonUser(parts[1], parts[0], password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                _context = new WindowsIdentity(token).Impersonate();
            }
            finally
            {
                CloseHandle(token);
            }
        }

        public void UndoImpersonation()
        {
            _context?.Undo();
            _context = null;
        }
    }
}
