// Stand-in for the outside library CSNamedPipeServer (not part of this product): creates a named pipe
// server handle with the given SDDL security descriptor, which NamedPipeServerStream then attaches to.
// Windows only (kernel32/advapi32); PipeServerFactory creates pipes by name elsewhere.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CSNamedPipeServer
{
    public static class NativeNamedPipeServer
    {
        private const uint PipeAccessDuplex = 0x00000003;
        private const uint FileFlagOverlapped = 0x40000000;
        private const uint PipeTypeByte = 0x00000000;
        private const uint PipeRejectRemoteClients = 0x00000008;
        private const uint PipeUnlimitedInstances = 255;
        private const uint BufferSize = 64 * 1024;
        private const uint SddlRevision1 = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr SecurityDescriptor;
            public bool InheritHandle;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SecurityAttributes securityAttributes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor,
            uint revision, out IntPtr securityDescriptor, IntPtr securityDescriptorSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        public static SafePipeHandle CreateNamedPipeServer(string pipeName, string securityDescriptorSddl)
        {
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(securityDescriptorSddl, SddlRevision1, out var descriptor, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var attributes = new SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    SecurityDescriptor = descriptor,
                    InheritHandle = false
                };

                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, PipeAccessDuplex | FileFlagOverlapped,
                    PipeTypeByte | PipeRejectRemoteClients, PipeUnlimitedInstances, BufferSize, BufferSize, 0, ref attributes);

                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return handle;
            }
            finally
            {
                LocalFree(descriptor);
            }
        }
    }
}
