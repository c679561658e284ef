using System;
using System.Collections.Generic;

namespace Obrotro.LTSRAssistant.Utilities.Compression
{
    /// <summary>
    /// Provides the supported set of functions for doing custom zip calls into the native ctxzip dll.
    /// </summary>
    public interface ICtxZip
    {

        /// <summary>
        /// Gets the file path of the zip file being created/added to or extracted.
        /// </summary>
        string FilePath
        {
            // This returns the archive path given when the zip was created or opened.
            get; 
        }

        /// <summary>
        /// Using an absolute path to a file, add it to the zip file using the archive folder path or none (root)
        /// </summary>
        /// <param name="filePath">Provide the absolute path to the file.</param>
        /// <param name="directoryPathInArchive">Provide the name of the folder in the archive.
        /// If you want the file to be inside a folder.</param>
        void AddFile(string filePath, string directoryPathInArchive = "");

        /// <summary>
        /// Using a list of file references, add them to the zip file using the archive folder path or none (root)
        /// </summary>
        /// <param name="fileList">Provide a list of absolute paths to the files.</param>
        /// <param name="directoryPathInArchive">Provide the name of the folder in the archive.
        /// If you want the file to be inside a folder.</param>
        void AddFiles(List<String> fileList, string directoryPathInArchive = "");

        /// <summary>
        /// Add an entire directory to the archive. It will keep the folder structure.
        /// </summary>
        /// <param name="dirPath">The absolute path to the directory you are adding to the zip.</param>
        /// <param name="directoryPathInArchive">Provide the name of the directory in the archive.
        /// This will preserve the directory inside the zip file. If this was the only directory inside
        /// the directory being added the archive it would look like that.</param>
        void AddDirectory(string dirPath, string directoryPathInArchive = "");

        /// <summary>
        /// Use a string reference to create a file. The extract will be called on the fileName since it
        /// is the file to use for extracting.
        /// <example>AddFileFromString("test.txt","some contents", _zipTest.ExtractResult.Contents);</example>
        /// <para>_test.ExtractResult will refer to _test.ZipResults.Contents (from the last call to Extract()).
        ///       Make sure to call ZipResults before referencing it on this call.</para>
        /// </summary>
        /// <param name="fileName">Provide the name of the file you are adding into the archive from the string</param>
        /// <param name="contents">Provide the contents of the string that represents the file.</param>
        /// <param name="directoryPathInArchive">Provide the name of the folder in the archive.
        /// If you want the file to be inside a folder.</param>
        void AddFileFromString(string fileName, string contents, string directoryPathInArchive = "");

        /// <summary>
        /// Add a file to the archive using a stream reference.
        /// </summary>
        /// <param name="fileName">Provide the name of the file that will be inside the archive.</param>
        /// <param name="stream">The stream representation of your file</param>
        /// <param name="directoryPathInArchive">Provide the name of the folder in the archive.
        /// If you want the file to be inside a folder</param>
        void AddFileFromStream(string fileName, System.IO.Stream stream, string directoryPathInArchive = "");
            
        /// <summary>
        /// Closes the io stream and potentially does the final write and flush of the zip file to disk.
        /// </summary>
        void Close();
    }
}
