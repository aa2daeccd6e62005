using System;
using System.Runtime.InteropServices;
using Shared.Debug;
using Windows.Shared.Security;

namespace Windows.Shared.Updater
{
    /// <summary>
    /// Authenticode check of a file with WinVerifyTrust.
    /// </summary>
    public static class Verification
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private static readonly IntPtr NoWindow = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public WinTrustDataUiChoice UiChoice;
            public WinTrustDataRevocationChecks RevocationChecks;
            public WinTrustDataChoice UnionChoice;
            public IntPtr FileInfo;
            public WinTrustDataStateAction StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public WinTrustDataProvFlags ProvFlags;
            public WinTrustDataUiContext UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        private static extern WinVerifyTrustResult WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        public static bool VerifyCert(string filePath)
        {
            var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = filePath };
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                UiChoice = WinTrustDataUiChoice.None,
                RevocationChecks = WinTrustDataRevocationChecks.WholeChain,
                UnionChoice = WinTrustDataChoice.File,
                FileInfo = fileInfoPointer,
                StateAction = WinTrustDataStateAction.Verify,
                ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot,
                UiContext = WinTrustDataUiContext.Install
            };

            try
            {
                var result = WinVerifyTrust(NoWindow, GenericVerifyV2, ref data);
                Log.Info($"Signature verification of '{filePath}' returned '{result}'");
                return result == WinVerifyTrustResult.Success;
            }
            finally
            {
                data.StateAction = WinTrustDataStateAction.Close;
                WinVerifyTrust(NoWindow, GenericVerifyV2, ref data);
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
