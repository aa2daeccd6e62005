// Stand-in for the EvsaTix SDP product installer (an outside Windows setup program, not rebuilt here).
// It does what the programs expect of an install: writes the install values under HKLM\SOFTWARE\EvsaTix, one
// argument NAME=VALUE each (NAME may name a sub key, e.g. Updater\InstallLocation; whole numbers become DWORDs),
// ignores the setup switches (/S /X ...) and exits with the code its input asks for (ExitCode=N), 0 otherwise.
using System;
using Microsoft.Win32;

namespace EvsaTixInstaller
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var exitCode = 0;
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                var name = arg.Substring(0, separator);
                var value = arg.Substring(separator + 1);
                if (name.Equals("ExitCode", StringComparison.OrdinalIgnoreCase))
                {
                    exitCode = int.Parse(value);
                    continue;
                }

                var subKey = name.LastIndexOf('\\');
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvsaTix" + (subKey > 0 ? @"\" + name.Substring(0, subKey) : ""));
                key.SetValue(name.Substring(subKey + 1), int.TryParse(value, out var number) ? number : (object) value);
                Console.WriteLine($"{name} = {value}");
            }

            return exitCode;
        }
    }
}
