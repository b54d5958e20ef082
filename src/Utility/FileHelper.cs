/*
 * Static helpers for deleting, measuring, copying and searching files and directories on disk.
 * Deletion works bottom-up: DeleteDirectory clears the files, recurses into subdirectories, then
 * removes the now-empty folder, and it logs failures instead of throwing. The copy and find-file
 * helpers check the source directory and throw when it is missing. GetDirectoryFromPath and
 * FindDirectory instead catch errors and fall back to a default result. The methods share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Updater.Log;

namespace Updater.Utility
{
    public class FileHelper
    {
        /// <summary>
        /// Removes a tree depth-first without a recursive Directory.Delete. A failure on one entry
        /// is logged and the rest still run, so the tree may be only partly removed when the call
        /// returns.
        /// </summary>
        public static void DeleteDirectory(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Logger.Warn("DeleteDirectory: does not exist - {0}", directoryPath);
                    return;
                }

                // The empty default lets the loops below run zero times when listing is denied.
                // The final Directory.Delete then fails on the non-empty folder, and that failure
                // is logged.
                string[] files = new string[0];
                try
                {
                    files = Directory.GetFiles(directoryPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Warn(e, "The files inside {0} could not be read", directoryPath);
                }

                string[] dirs = new string[0];
                try
                {
                    dirs = Directory.GetDirectories(directoryPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Warn(e, "The directories inside {0} could not be read", directoryPath);
                }

                // First, process all the files directly under this folder
                foreach (string file in files)
                {
                    // Clearing attributes such as read-only first lets File.Delete succeed on
                    // files it would otherwise refuse.
                    File.SetAttributes(file, FileAttributes.Normal);
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Could not delete {0} [{1}]", file, ex.Message);
                    }
                }

                // Then, process all the files in all the directories inside
                foreach (string dir in dirs)
                {
                   // Each subdirectory is emptied and removed by this same routine before its
                   // parent, so the parent is empty by the time it is deleted.
                   DeleteDirectory(dir);
                }

                // Remove directory
                File.SetAttributes(directoryPath, FileAttributes.Normal);
                try
                {
                    // This delete is non-recursive, so it succeeds only if every file and
                    // subdirectory above was removed. A single leftover entry makes it throw, and
                    // the error is logged here.
                    Directory.Delete(directoryPath, false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "DeleteDirectory: could not delete - {0}", directoryPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in FileHelper.DeleteDirectory");
            }
        }

        /// <summary>
        /// Clears the attributes and deletes one file. Errors from either step are logged and never
        /// reach the caller.
        /// </summary>
        public static void DeleteFile(string file)
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Could not delete {0} [{1}]", file, ex.Message);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in FileHelper.DeleteFile");
            }
        }

        public static long GetDirectorySize(string directoryPath)
        {
            // Only the files directly inside the directory are counted.
            string[] files = Directory.GetFiles(directoryPath, "*.*");
            long size = 0;
            foreach (string name in files)
            {
                FileInfo info = new FileInfo(name);
                size += (info.Length);
            }
            // Integer division truncates to whole kilobytes: files of 1500 and 600 bytes give 2100
            // / 1024 = 2, and any total under 1024 bytes gives 0.
            return size/1024;
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName and, when copySubDirs is true,
        /// recreates each subdirectory beneath it recursively. Nothing is caught: a missing source
        /// throws DirectoryNotFoundException, and with overwrite false an existing target file
        /// makes CopyTo throw, leaving the copy partly done.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, overwrite);
            }

            // If copying subdirectories, copy them and their contents to new location. 
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite);
                }
            }
        }

        /// <summary>
        /// Returns path itself for a directory and the parent's full path for a file, so C:\a\b.txt
        /// gives C:\a. Null or empty input yields null.
        /// </summary>
        public static String GetDirectoryFromPath(string path)
        {
            try
            {
                if (String.IsNullOrEmpty(path))
                    return null;

                // File.GetAttributes throws when the path does not exist. The catch below logs
                // that, and the input is returned unchanged.
                FileAttributes attr = File.GetAttributes(path);
                //detect whether its a directory or file
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                    return path;
                else
                {
                    return Directory.GetParent(path).FullName;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "GetDirectoryFromPath: {0}", path);
            }

            return path;
        }

        /// <summary>
        /// Searches depth-first under rootDirectory: each child is tested, then its whole subtree
        /// is searched before the next sibling, and the first match's full path is returned. With
        /// contains true the test is a case-sensitive substring match; otherwise the names must be
        /// equal, ignoring case. An empty string means no match.
        /// </summary>
        public static string FindDirectory(string rootDirectory, string directoryName, bool contains)
        {
            try
            {
                string[] directories = Directory.GetDirectories(rootDirectory);
                foreach (string d in directories)
                {
                    string currentDir = Path.GetFileName(d);
                    if (contains)
                    {
                        if (currentDir.Contains(directoryName))
                            return d; //this is the directory we want
                    }
                    else
                    {
                        if (String.Compare(directoryName, currentDir, true) == 0)
                            return d; //this is the directory we want
                    }

                    //check all other dirs
                    string finalResult = FindDirectory(d, directoryName, contains);
                    if (!String.IsNullOrEmpty(finalResult))
                        return finalResult;
                }
            }
            catch (Exception e)
            {
                // An error, such as a subtree that cannot be listed, ends only the search at the
                // current level and returns empty. The caller then moves on to the next sibling.
                Console.WriteLine(e.Message);
            }

            return String.Empty;
        }

        /// <summary>
        /// Copies only the top-level files matching searchPattern; subdirectories are not copied.
        /// It throws in the same cases as DirectoryCopy.
        /// </summary>
        public static void CopyFiles(string sourceDirName, string destDirName, string searchPattern, bool overwrite)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            var dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles(searchPattern);
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, overwrite);
            }
        }

        /// <summary>
        /// Returns the full path of a file matching searchPattern in the directory itself, or an
        /// empty string if none matches. With several matches, which one is returned depends on the
        /// order GetFiles yields.
        /// </summary>
        public static string FindFile(string sourceDirName, string searchPattern)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Get the files in the directory with searchPattern.
            FileInfo[] files = dir.GetFiles(searchPattern);
            foreach (var file in files)
            {
                // The loop exits on its first item, so it acts as a first-or-default.
                return file.FullName;
            }

            return String.Empty;
        }
    }
}
