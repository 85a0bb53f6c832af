/*
 * Windows helpers: a check for the administrator role, a lookup of a path's short 8.3 form through
 * kernel32, and P/Invoke signatures for TAPI line functions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace UC.Common.Windows.Utils
{
    public static class UacUtils
    {
        public static bool IsUserAdministrator()
        {
            // A process that isn't elevated under UAC gets false, even when its user is an
            // administrator.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static class PathUtils
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        public static string GetShortPath(string path)
        {
            // With no buffer, the first call returns the needed size including the terminating
            // null, or 0 if the call fails, for example for a path that doesn't exist.
            var length = GetShortPathName(path, null, 0);
            if (length == 0)
            {
                return string.Empty;
            }
            // The capacity covers the terminating null; the second call returns the characters
            // copied, or 0 on failure, and either failure gives an empty string.
            var shortPath = new StringBuilder((int)length);
            return GetShortPathName(path, shortPath, length) == 0 ? string.Empty : shortPath.ToString();
        }
    }
}

namespace UC.Common.Windows.Native
{
    public static class Tapi32
    {
        public delegate void LineEventHandlerDelegate(short hDevice, short dwMessage, short dwInstance, short dwParam1, short dwParam2, short dwParam3);

        [DllImport("tapi32.dll", CharSet = CharSet.Ansi)]
        public static extern int lineInitialize(out uint lphLineApp, uint hInstance, LineEventHandlerDelegate lpfnCallback, string lpszAppName, out uint lpdwNumDevs);

        [DllImport("tapi32.dll")]
        public static extern int lineRegisterRequestRecipient(uint hLineApp, uint dwRegistrationInstance, uint dwRequestMode, uint bEnable);

        [DllImport("tapi32.dll", CharSet = CharSet.Ansi)]
        public static extern int lineGetRequest(uint hLineApp, uint dwRequestMode, StringBuilder lpRequestBuffer);

        [DllImport("tapi32.dll")]
        public static extern int lineShutdown(uint hLineApp);
    }
}
