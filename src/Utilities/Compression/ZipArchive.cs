/*
 * Wraps a System.IO.Packaging Package, opened from a file path in a given FileMode, and writes
 * files into it as package parts. Each add method builds a part URI from an optional archive
 * directory and a file name, deletes any part already at that URI, and fills a new part with
 * Normal compression. AddFile, AddFileWithRename, AddFiles and AddDirectory all lead to
 * AddFileFromStream, while AddFileFromString writes text directly. The open flag is shared by
 * every method: after Close or Dispose, adds silently do nothing. AddFileToZipPackage opens or
 * creates an archive, adds one file and closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.Utilities.Compression
{
    /// <summary>
    /// Represents a Zip archive
    /// </summary>
    public class ZipArchive : ICtxZip, IDisposable
    {
        private FileMode zipMode;
        private Package zipPackage;
        /// <summary>
        /// Set by the constructor and cleared only by Close; every add method checks it, so calls
        /// after Close leave the closed package untouched.
        /// </summary>
        private bool IsOpen;
        /// <summary>
        /// Makes Dispose(bool) call Close at most once, whether reached from Dispose or from the
        /// finalizer.
        /// </summary>
        private bool mDisposed;

        public string FilePath { get; private set; }

        public ZipArchive(string zipFilePath, FileMode packageMode)
        {
            FilePath = zipFilePath;
            zipMode = packageMode;
            // Package.Open throws if the file cannot be opened in this mode, so an instance only
            // ever exists with an open package.
            zipPackage = Package.Open(zipFilePath, packageMode);
            IsOpen = true;
        }

        /// <summary>
        /// This method can be used to add a file to the zip package from a string
        /// </summary>
        /// <param name="fileName"></param>
        public void AddFileFromString(string fileName, string contents, string relativeDir = "")
        {
            if (IsOpen)
            {
                // The relative path is built from the parts: relativeDir "logs" and fileName
                // "a.txt" give .\logs\a.txt, and an empty relativeDir gives .\a.txt.
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(@".\" + (string.IsNullOrEmpty(relativeDir) ? "" : relativeDir + "\\")
                    + fileName, UriKind.Relative));
                // Locking on the instance keeps concurrent calls to this method from interleaving
                // the delete and the create of the same part.
                lock (this)
                {
                    // The old part is deleted first because CreatePart throws for a part name that
                    // already exists, so the newest contents replace it.
                    if (zipPackage.PartExists(partUri))
                    {
                        zipPackage.DeletePart(partUri);
                    }
                    PackagePart part = zipPackage.CreatePart(partUri, "", CompressionOption.Normal);
                    // Disposing the writer flushes the text, in StreamWriter's default UTF-8
                    // encoding, into the part stream and closes it.
                    using (StreamWriter writer = new StreamWriter(part.GetStream()))
                    {
                        writer.Write(contents);
                    }
                }
            }
        }

        /// <summary>
        /// This method can be used to add a file to the zip package from a stream
        /// </summary>
        /// <param name="inStream"></param>
        public void AddFileFromStream(string fileName, Stream inStream, string relativeDir = "")
        {
            if (IsOpen)
            {
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(@".\" + (string.IsNullOrEmpty(relativeDir) ? "" : relativeDir + "\\")
                    + fileName, UriKind.Relative));
                if (zipPackage.PartExists(partUri))
                {
                    zipPackage.DeletePart(partUri);
                }

                PackagePart part = zipPackage.CreatePart(partUri, "", CompressionOption.Normal);
                using (Stream writer = part.GetStream())
                {
                    // Content is copied by CommonUtils.CopyStream with a 4096 size argument; the
                    // using block then closes the part stream.
                    CommonUtils.CopyStream(inStream, writer, 4096L);
                }
            }
        }

        /// <summary>
        /// This method can be used to add a file to the zip package
        /// </summary>
        /// <param name="filePath"></param>
        public void AddFile(string filePath, string relativeDir = "")
        {
            // A missing source file is skipped without error, and the entry keeps the source
            // file's own name.
            if (IsOpen && File.Exists(filePath))
            {
                string fileName = Path.GetFileName(filePath);
                // FileShare.ReadWrite lets a file that another process still has open for writing
                // be read into the archive.
                using (FileStream inStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    AddFileFromStream(fileName, inStream, relativeDir);
                }
            }
        }

        /// <summary>
        /// This method can be used to rename the file to zip and add a file to the zip package from the filepath.
        /// </summary>
        /// <param name="filePath"></param>
        public void AddFileWithRename(string filePath, string fileNameInZip,  string relativeDir = "")
        {
            // The name is checked before IsOpen, so this throws even on a closed archive, while a
            // missing source file is still skipped silently.
            if (string.IsNullOrEmpty(fileNameInZip))
            {
                throw new ArgumentNullException("fileNameInZip");
            }
            if (IsOpen && File.Exists(filePath))
            {
                using (FileStream inStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    AddFileFromStream(fileNameInZip, inStream, relativeDir);
                }
            }
        }



        /// <summary>
        /// This method can be used to add files to a zip package
        /// </summary>
        /// <param name="fileList"></param>
        /// <param name="directoryPathInArchive"></param>
        public void AddFiles(List<string> fileList, string directoryPathInArchive = "")
        {
            // Every file goes into the same archive directory, so two paths with the same file
            // name become one entry, the later one replacing the earlier.
            if (fileList != null && fileList.Count > 0 && IsOpen)
            {
                foreach (string filePath in fileList)
                {
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    {
                        AddFile(filePath, directoryPathInArchive);
                    }
                }
            }
        }

        /// <summary>
        /// This method can be used to add the entire directory (including its subdirectories) to a zip package
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="relativeDir"></param>
        public void AddDirectory(string dirPath, string relativeDir = "")
        {
            if (IsOpen && Directory.Exists(dirPath))
            {
                var dirInfo = new DirectoryInfo(dirPath);
                // Each level appends its own folder name: adding C:\data with an empty relativeDir
                // stores C:\data\x.txt at .\data\x.txt, and the recursive call for C:\data\sub
                // gets "data", so y.txt lands at .\data\sub\y.txt.
                relativeDir = (string.IsNullOrEmpty(relativeDir) ? "" : relativeDir + "\\") + dirInfo.Name;

                // Subdirectories are recursed into before this directory's own files are added.
                var subDirectories = Directory.GetDirectories(dirPath);
                foreach (string subDir in subDirectories)
                {
                    AddDirectory(subDir, relativeDir);
                }

                var files = Directory.GetFiles(dirPath);
                foreach (string fileInDir in files)
                {
                    AddFile(fileInDir, relativeDir);
                }
            }
        }




        public static bool AddFileToZipPackage(string zipArchivePath, string filePath, string relativeDir = "")
        {
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entry");
            bool retVal = false;
            if (File.Exists(filePath))
            {
                ZipArchive zipArchive = null;
                try
                {
                    // OpenOrCreate creates the archive if it is missing and keeps existing
                    // entries, apart from one at the same path, which is replaced.
                    zipArchive =  new ZipArchive(zipArchivePath, FileMode.OpenOrCreate);
                    zipArchive.AddFile(filePath, relativeDir);
                    zipArchive.Close();
                }
                catch (Exception e)
                {
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, e, true, false);
                    // The package is closed before rethrowing; zipArchive is still null if the
                    // constructor itself threw.
                    zipArchive?.Close();
                    throw;
                }
            }
            else
            {
                Logger.TraceErr(System.Reflection.MethodBase.GetCurrentMethod().Name, "File {0} can not be added to the zip package", filePath);
                // Unlike AddFile, which skips a missing file, this helper logs it and throws.
                throw new FileNotFoundException(Message.Exception_FileNotFoundForZipPackage, filePath);
            }
            return retVal;
        }

        /// <summary>
        /// This method closes the Zip Archive
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                // Package.Close writes the package's changes to the file and releases it.
                zipPackage.Close();
            }
            // Clearing the flag unconditionally makes repeated Close calls harmless.
            IsOpen = false;
        }

        /// <summary>
        /// An archive that was never closed or disposed is still closed through Dispose(false) when
        /// finalized.
        /// </summary>
        ~ZipArchive()
        {
            Dispose(false);
        }
       
        protected virtual void Dispose(bool disposing)
        {            
            if (!this.mDisposed)
            {
                Close();
                this.mDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
