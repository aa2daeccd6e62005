using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// Keeps the Controller's device scripts (text files named by the Controller, checked by the lowercase hex SHA-256
    /// of their UTF-8 content), runs them and turns what they print into device claims named after the script.
    /// </summary>
    public class DeviceScriptHandler
    {
        private readonly string _scriptFolder;
        private readonly List<ScriptExtensionHandler> _scriptExtensionHandlers;

        public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> scriptExtensionHandlers)
        {
            // A service keeps its scripts for the machine, a user client in the user's profile
            var root = Environment.GetFolderPath(settingsManager.IsService
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            _scriptFolder = Path.Combine(root, "EvsaTix", "DeviceScripts");
            _scriptExtensionHandlers = scriptExtensionHandlers;
        }

        /// <param name="timeout">seconds each script may run</param>
        public Dictionary<string, object> RunScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction, int timeout)
        {
            Directory.CreateDirectory(_scriptFolder);

            var missing = deviceScriptChecksums.Where(script => !IsStored(script)).Select(script => script.Name).ToList();
            if (missing.Count > 0)
            {
                Log.Info($"Downloading device scripts '{string.Join(", ", missing)}'");
                foreach (var file in downloadFunction(missing) ?? new List<DeviceScriptFileContract>())
                {
                    File.WriteAllText(GetScriptPath(file.Name), file.Content ?? "", new UTF8Encoding(false));
                }
            }

            var claims = new Dictionary<string, object>();
            foreach (var script in deviceScriptChecksums)
            {
                if (!IsStored(script))
                {
                    Log.Warn($"Device script '{script}' is missing or does not match its checksum, skipping it.");
                    continue;
                }

                var handler = _scriptExtensionHandlers.Find(extension =>
                    string.Equals(extension.Extension, Path.GetExtension(script.Name), StringComparison.OrdinalIgnoreCase));
                if (handler == null)
                {
                    Log.Warn($"Device script '{script.Name}' has an unsupported type, skipping it.");
                    continue;
                }

                var output = Run(handler, GetScriptPath(script.Name), timeout);
                if (output != null)
                {
                    claims[Path.GetFileNameWithoutExtension(script.Name)] = ParseOutput(output);
                }
            }

            return claims;
        }

        private string GetScriptPath(string name)
        {
            // The Controller names the file: keep it inside the script folder
            return Path.Combine(_scriptFolder, Path.GetFileName(name));
        }

        private bool IsStored(DeviceScriptChecksumContract script)
        {
            var path = GetScriptPath(script.Name);
            if (!File.Exists(path))
            {
                return false;
            }

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(File.ReadAllBytes(path));
                var checksum = string.Concat(hash.Select(b => b.ToString("x2")));
                return string.Equals(checksum, script.Checksum, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Run(ScriptExtensionHandler handler, string path, int timeout)
        {
            var startInfo = handler.CreateStartInfo(path);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(timeout * 1000))
                    {
                        Log.Warn($"Device script '{path}' did not finish within {timeout} seconds.");
                        process.Kill();
                        return null;
                    }

                    if (process.ExitCode != 0)
                    {
                        Log.Warn($"Device script '{path}' failed with exit code {process.ExitCode}.");
                        return null;
                    }

                    return output.Result;
                }
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                Log.Warn($"Could not run device script '{path}': '{e.Message}'");
                return null;
            }
        }

        private static object ParseOutput(string output)
        {
            try
            {
                return JsonConvert.DeserializeObject(output) ?? output.Trim();
            }
            catch (JsonException)
            {
                return output.Trim();
            }
        }
    }
}
