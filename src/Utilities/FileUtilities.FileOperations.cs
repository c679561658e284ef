using System;
using System.IO;

using System.Security.Cryptography;
using System.Web;
using System.Linq;

namespace Obrotro.LTSRAssistant.Utilities
{
	/// <summary>
	/// Directory type enumeration
	/// </summary>
	public enum DirectoryExportType { AllFiles, FilesOnly, DirectoriesOnly }

	/// <summary>
	/// File system helper methods.
	/// </summary>
	public static partial class FileUtilities
	{
		/// <summary>
		/// Ensures a directory within the user's personal appdata. If it doesn't exist, it creates the folder.
		/// </summary>
		/// <param name="parentFolder"></param>
		/// <returns>If successful, the full path to the appdata directory. Null, if failure.</returns>
		public static string GetAppdataPath(string parentFolder)
		{
			// Requires a default runspace on the calling thread with an AppdataPath variable set
			// in its session state; the variable is read as a string.
			string appDataPath = (string)System.Management.Automation.Runspaces.Runspace.DefaultRunspace.SessionStateProxy.GetVariable("AppdataPath");
			
			string completePath = Path.Combine(appDataPath, parentFolder);

			if (!Directory.Exists(completePath))
			{
				try
				{
					Directory.CreateDirectory(completePath);
				}
				catch (Exception ex)
				{
					// Callers get one exception type that names the path, with the original error
					// kept as the inner exception.
					throw new InvalidOperationException(string.Format("Could not create directory: {0} ({1})", completePath, ex.Message), ex);
				}
			}

			return completePath;
		}

		/// <summary>
		/// Wraps the <see cref="Directory.GetFiles(string)"/> method to check for existence, and handle exceptions
		/// </summary>
		/// <param name="directoryPath"></param>
		/// <returns>null if an exception is encountered</returns>
		public static string[] GetFiles(string directoryPath)
		{
			// Null means a missing directory or a failed listing; an existing empty directory
			// gives an empty array.
			if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
				return null;

			string[] files = null;

			try
			{
				files = Directory.GetFiles(directoryPath);
			}
			catch 
			{
			}

			return files;
		}

		/// <summary>
		/// Wraps the <see cref="Directory.GetFiles(string,string)"/> method to check for existence, and handle exceptions
		/// </summary>
		/// <param name="directoryPath"></param>
		/// <param name="searchPattern"></param>
		/// <returns></returns>
		public static string[] GetFiles(string directoryPath, string searchPattern)
		{
			if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
				return null;

			string[] files = null;

			try
			{
				files = Directory.GetFiles(directoryPath, searchPattern);
			}
			catch
			{
			}

			return files;
		}


		public static string SafeReadText(string textPath)
		{
			// Null covers both a missing file and a failed read, so callers can't tell them apart.
			if (textPath == null || !File.Exists(textPath))
				return null;

			try
			{
				using (StreamReader sr = new StreamReader(textPath))
				{
					return sr.ReadToEnd();
				}

			}
			catch
			{
				return null;
			}
		}

		public static bool SafeDelete(string path)
		{
			// True means no file remains at the path, including when there was none; false only
			// when the delete throws.
			if (path == null)
				return true;

			if (!File.Exists(path))
				return true;

			try
			{
				File.Delete(path);
				return true;
			}
			catch
			{
				return false;
			}
		}

        public static string GetMD5HashFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
                return null;
            try
            {
                System.Text.StringBuilder hex = new System.Text.StringBuilder();
                using (FileStream stream = File.OpenRead(fileName))
                {
                    // Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and the
                    // 16-byte MD5 gives 32 characters.
                    foreach (byte x in new MD5CryptoServiceProvider().ComputeHash(stream)) hex.Append(String.Format("{0:x2}", x));
                }

                return hex.ToString();

            }
            catch
            {
                return null;
            }
        }

		public static string CreateTemporaryFile(string extension)
		{
			// A GUID name has no dot, so ChangeExtension appends rather than replaces. For
			// example, "htm" or ".htm" both give "<guid>.htm".
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

			extension = !string.IsNullOrEmpty(extension) ? extension : ".tmp";
			path = Path.ChangeExtension(path, extension);							

			try
			{
				// Creating the empty file reserves the name. The stream is closed before the path
				// is returned.
				using (FileStream fs = File.Create(path))
				{
					return path;
				}
			}
			catch
			{
				return null;
			}
		}

		public static string CreateTemporaryFile(string extension, byte[] contents)
		{
			// Null contents create no file, while an empty array creates an empty one.
			if (contents == null)
				return null;

			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

			extension = !string.IsNullOrEmpty(extension) ? extension : ".tmp";
			path = Path.ChangeExtension(path, extension);

			try
			{
				// ReadWrite sharing lets other handles open the file while it is being written.
				using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				{
					fs.Write(contents, 0, contents.Length);
					fs.Flush();
					return path;
				}
			}
			catch
			{
				return null;
			}
		}
	}
}
