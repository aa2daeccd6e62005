using System;
using System.IO;
using Shared.Debug;

namespace Shared.Utility
{
    public static class Filesystem
    {
        public static void RemoveFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Copies a file and checks that the copy has the expected size.
        /// </summary>
        public static bool CopyAndVerifySize(string source, string destination, long size)
        {
            try
            {
                File.Copy(source, destination, true);
                var copiedSize = new FileInfo(destination).Length;
                if (copiedSize == size)
                {
                    return true;
                }

                Log.Warn($"Copy of '{source}' to '{destination}' has {copiedSize} bytes instead of {size}.");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn($"Could not copy '{source}' to '{destination}'. Reason: '{e.Message}'");
            }

            return false;
        }

        /// <summary>
        /// Copies all files and folders of the source folder into the destination folder, overwriting files.
        /// </summary>
        public static void CopyFiles(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFiles(folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// Removes the files and folders inside the folder, keeping the folder.
        /// </summary>
        public static void RemoveFilesInFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }

            foreach (var folder in Directory.GetDirectories(path))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Removes the folder with its content; true if it is gone.
        /// </summary>
        public static bool RemoveFolder(string path, bool lastTry)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var message = $"Could not remove folder '{path}'. Reason: '{e.Message}'";
                if (lastTry)
                {
                    Log.Warn(message);
                }
                else
                {
                    Log.Debug(message);
                }

                return false;
            }
        }
    }
}
