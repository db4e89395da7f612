/*
 * Sequential layout keeps the four access-mask ints in declared order for Windows API calls.
 */
using System.Runtime.InteropServices;

namespace DorbeRex.Toolkit.Common
{
    // GENERIC_MAPPING - Windows API structure
    [StructLayout(LayoutKind.Sequential)]
    public struct GENERIC_MAPPING
    {
        public int GenericRead;
        public int GenericWrite;
        public int GenericExecute;
        public int GenericAll;
    }
}
