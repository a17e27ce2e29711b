/*
 * Copies and deletes directory trees with System.IO. Copying recurses into subfolders and
 * overwrites existing files. Removal walks a tree bottom-up, logs each failure as a warning and
 * keeps going, and reports any failure through a false return instead of an exception.
 */
using System.IO;
using Shared.Debug;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        ///  Recursively copies all files and folders in a directory
        /// </summary>
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            // Creating an existing directory does nothing, so copying into a populated target
            // merges into it.
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }

            foreach (var subDirectory in Directory.GetDirectories(sourceDir))
            {
                var directoryName = Path.GetFileName(subDirectory);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    CopyFiles(subDirectory, Path.Combine(targetDir, directoryName));
                }
            }
        }

        /// <summary>
        /// Empties the folder but keeps it; returns false if the folder doesn't exist or anything
        /// couldn't be deleted.
        /// </summary>
        public static bool RemoveFilesInFolder(string folderName)
        {
            return RemoveFilesInFolder(new DirectoryInfo(folderName));
        }

        public static bool RemoveFolder(string folderName)
        {
            var dir = new DirectoryInfo(folderName);
            // The emptying pass runs first so each file that fails is logged by name; the
            // recursive Delete then takes whatever remains.
            var success = RemoveFilesInFolder(dir);
            try
            {
                dir.Delete(true);
            }
            catch (System.Exception ex)
            {
                // Also reached when the folder doesn't exist, so a missing folder gives false with
                // a warning.
                success = false;
                Log.Warn($"Could not remove target directory {dir.Name} with reason {ex.Message}");
            }

            return success;
        }

        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo)
        {
            if (!dirInfo.Exists)
            {
                return false;
            }

            var success = true;
            // Files are deleted first; a failure is logged and the loop goes on to the next file.
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (System.Exception ex)
                {
                    success = false;
                    Log.Warn($"Could not remove file {file.Name} with reason {ex.Message}");
                }
            }

            foreach (var directory in dirInfo.GetDirectories())
            {
                // The recursive call comes first so it always runs; written the other way, &&
                // would skip it once a failure had occurred.
                success = RemoveFilesInFolder(directory) && success;

                try
                {
                    // This non-recursive Delete fails if anything inside survived the pass above,
                    // and the failure is logged here too.
                    directory.Delete();
                }
                catch (System.Exception ex)
                {
                    success = false;
                    Log.Warn($"Could not remove directory {directory.Name} with reason {ex.Message}");
                }
            }

            return success;
        }
    }
}
