/*
 * Exposes file, directory and version-info operations through IFileSystem, with every member
 * passing its arguments straight to the matching System.IO or FileVersionInfo call. No member adds
 * checks, retries or logging, so exceptions from the framework reach the caller unchanged. Each
 * Stream a member returns belongs to the caller, who must dispose it to release the file handle.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// The Version constructor needs text of the form major.minor[.build[.revision]], so a
        /// product version such as "1.2 beta" makes it throw, and a file with no version resource
        /// gives null, which also throws.
        /// </summary>
        public Version GetProductVersion(string path)
        {
            var fvi = FileVersionInfo.GetVersionInfo(path);
            return new Version(fvi.ProductVersion);
        }

        /// <summary>
        /// Fails in the same cases as GetProductVersion, using the file version string instead.
        /// </summary>
        public Version GetFileVersion(string path)
        {
            var fvi = FileVersionInfo.GetVersionInfo(path);
            return new Version(fvi.FileVersion);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file to zero length or creates a new one.
        /// </summary>
        public Stream FileCreate(string path)
        {
            return new FileStream(path, FileMode.Create);
        }

        public void FileCopy(string sourceFileName, string destinationFileName)
        {
            // Throws if the destination already exists.
            File.Copy(sourceFileName, destinationFileName);
        }

        /// <summary>
        /// With overwrite false this behaves like the two-argument overload and throws when the
        /// destination exists.
        /// </summary>
        public void FileCopy(string sourceFileName, string destinationFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destinationFileName, overwrite);
        }

        public void FileMove(string sourceFileName, string destinationFileName)
        {
            File.Move(sourceFileName, destinationFileName);
        }

        public void FileDelete(string path)
        {
            // File.Delete does not throw when the file is already missing.
            File.Delete(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public Stream FileOpen(string path, FileMode mode)
        {
            return File.Open(path, mode);
        }

        public Stream FileOpen(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }

        public long GetFileLength(string path)
        {
            // FileInfo.Length throws FileNotFoundException for a missing file rather than
            // returning 0.
            return new FileInfo(path).Length;
        }

        public Stream FileOpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public Stream FileOpenAppend(string path)
        {
            // Append mode needs write-only access; it creates the file if missing and positions
            // writes at its end.
            return new FileStream(path, FileMode.Append, FileAccess.Write);
        }

        public byte[] FileReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public void FileWriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }

        public string FileReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void FileWriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public void FileSetAttributes(string path, FileAttributes fileAttributes)
        {
            File.SetAttributes(path, fileAttributes);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DirectoryCreate(string path)
        {
            // Creates any missing parent folders and does nothing if the folder already exists.
            Directory.CreateDirectory(path);
        }

        public void DirectoryDelete(string path)
        {
            // This overload fails on a folder that still has contents.
            Directory.Delete(path);
        }

        public void DirectoryDelete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public void DirectorySetCurrent(string path)
        {
            // Changes the working directory for the whole process, so later relative paths resolve
            // against it.
            Directory.SetCurrentDirectory(path);
        }

        /// <summary>
        /// Returned entries include the given folder path, and subfolders are searched only with
        /// SearchOption.AllDirectories.
        /// </summary>
        public string[] DirectoryGetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] DirectoryGetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] DirectoryGetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }
    }
}
