/*
 * File and directory operations behind an interface, with one method per operation. Overloads add
 * overwrite, access, share, search pattern and search option parameters. Product and file version
 * lookups and length reads are included. Opened files come back as Stream, which is IDisposable.
 */
using System;
using System.IO;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
	public interface IFileSystem
	{
		Version GetProductVersion(string path);

		Version GetFileVersion(string path);

		Stream FileCreate(string path);

		void FileCopy(string sourceFileName, string destinationFileName);

		/// <summary>
		/// overwrite decides what happens when the destination already exists. The two-argument
		/// form takes no such flag.
		/// </summary>
		void FileCopy(string sourceFileName, string destinationFileName, bool overwrite);

		void FileMove(string sourceFileName, string destinationFileName);

		void FileDelete(string path);

		bool FileExists(string path);

		Stream FileOpen(string path, FileMode mode);

		Stream FileOpen(string path, FileMode mode, FileAccess access, FileShare share);

		Stream FileOpenRead(string path);

		Stream FileOpenAppend(string path);

		byte[] FileReadAllBytes(string path);

		void FileWriteAllBytes(string path, byte[] bytes);

		string FileReadAllText(string path);

		void FileWriteAllText(string path, string contents);

		void FileSetAttributes(string path, FileAttributes fileAttributes);

		long GetFileLength(string path);

		void DirectoryCreate(string path);

		bool DirectoryExists(string path);

		void DirectoryDelete(string path);

		/// <summary>
		/// recursive selects whether contents are removed as well. The one-argument form takes no
		/// such flag.
		/// </summary>
		void DirectoryDelete(string path, bool recursive);

		void DirectorySetCurrent(string path);

		string[] DirectoryGetFiles(string path);

		string[] DirectoryGetFiles(string path, string searchPattern);

		string[] DirectoryGetFiles(string path, string searchPattern, SearchOption searchOption);
	}
}
