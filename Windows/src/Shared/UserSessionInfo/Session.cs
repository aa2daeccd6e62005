using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// The users of the Windows sessions seen by the service, looked up with WTSQuerySessionInformation.
    /// </summary>
    public static class Session
    {
        private enum WtsInfoClass
        {
            UserName = 5,
            DomainName = 7
        }

        private static readonly ConcurrentDictionary<int, WindowsUser> Users = new ConcurrentDictionary<int, WindowsUser>();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, WtsInfoClass infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static WindowsUser Get(int sessionId)
        {
            return Users.TryGetValue(sessionId, out var user) ? user : null;
        }

        public static WindowsUser Add(int sessionId)
        {
            var name = QuerySessionString(sessionId, WtsInfoClass.UserName);
            if (string.IsNullOrEmpty(name))
            {
                Log.Warn($"No user found for sessionId '{sessionId}'");
                return null;
            }

            return Users[sessionId] = new WindowsUser(name, QuerySessionString(sessionId, WtsInfoClass.DomainName));
        }

        public static void Remove(int sessionId)
        {
            Users.TryRemove(sessionId, out _);
        }

        private static string QuerySessionString(int sessionId, WtsInfoClass infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                Log.Warn($"WTSQuerySessionInformation '{infoClass}' failed for sessionId '{sessionId}' with error {Marshal.GetLastWin32Error()}");
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
