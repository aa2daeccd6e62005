using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Stratus.WindowsClient.SystemInformation
{
    /// <summary>
    /// Answers the controller's on-demand claims about files, processes, services and the registry
    /// (registry paths are full key paths with the value name last, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\Key\Value).
    /// </summary>
    public class OnDemandClaimProvider : IOnDemandClaimProvider
    {
        private static readonly object Missing = new object();

        public bool FileExists(string path) => File.Exists(path);

        public long FileSize(string path) => new FileInfo(path).Length;

        public DateTime FileCreated(string path) => File.GetCreationTimeUtc(path);

        public DateTime FileUpdated(string path) => File.GetLastWriteTimeUtc(path);

        public string FileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

        public string FileSHA512(string path)
        {
            using var sha512 = SHA512.Create();
            using var file = File.OpenRead(path);
            return BitConverter.ToString(sha512.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        public bool ProcessRunning(string name) => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)).Length > 0;

        public ComparableList ProcessList()
        {
            return new ComparableList(Process.GetProcesses().Select(process => process.ProcessName).Distinct().OrderBy(name => name));
        }

        public bool ServiceRunning(string name)
        {
            return ServiceController.GetServices().Any(service => string.Equals(service.ServiceName, name, StringComparison.OrdinalIgnoreCase)
                                                                  && service.Status == ServiceControllerStatus.Running);
        }

        public ComparableList ServiceList()
        {
            return new ComparableList(ServiceController.GetServices().Select(service => service.ServiceName).OrderBy(name => name));
        }

        public bool RegExists(string path)
        {
            return Registry.GetValue(path, "", Missing) != null || RegQuery(path) != null;
        }

        public object RegQuery(string path)
        {
            var separator = path.LastIndexOf('\\');
            var value = separator < 0 ? null : Registry.GetValue(path.Substring(0, separator), path.Substring(separator + 1), Missing);
            return value == Missing ? null : value;
        }
    }
}
