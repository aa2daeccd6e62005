using System;
using System.IO;

namespace Windows.Shared.Resources
{
    public static class ProgramPaths
    {
        public static string TempEvsaTixPath => Path.Combine(Path.GetTempPath(), ApplicationConstants.Id);

        public static string GetProgramDataPath(string applicationId)
        {
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationId)).FullName;
        }

        public static string GetLogsPath(string applicationId)
        {
            return Directory.CreateDirectory(Path.Combine(GetProgramDataPath(applicationId), "Logs")).FullName;
        }
    }
}
