using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        private ApplicationVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        /// <summary>
        /// The version of the running program (the entry assembly; this library when there is none).
        /// </summary>
        public static ApplicationVersion Current()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
            return new ApplicationVersion(assembly.GetName().Version.ToString());
        }
    }
}
