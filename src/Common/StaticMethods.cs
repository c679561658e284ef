using System;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Common
{
    public class StaticMethods
    {
        /// <summary>
        /// Cached folder paths; they are filled lazily without locking, so concurrent first calls
        /// may each create the directory.
        /// </summary>
        private static string mAppTempDirectory;
        private static string mDefaultLogFilePath;
        private static string mAppDataDirectory;

        static StaticMethods()
        {
            // Runs on first use of the class, so the log rotation check and temp directory
            // creation happen before any other member returns.
            mDefaultLogFilePath = GetLogFilePath(AppTempDirectory, Assembly.GetEntryAssembly());
        }

        #region Properties

        /// <summary>
        /// Gets the name of the running application.
        /// </summary>
        public static string AssemblyName
        {
            get
            {
                return GetAssemblyName(Assembly.GetEntryAssembly());
            }
        }

        /// <summary>
        /// Gets the file version of the running application.
        /// </summary>
        public static string AssemblyFileVersion
        {
            get
            {
               return GetAssemblyFileVersion(Assembly.GetEntryAssembly());
            }
        }

        /// <summary>
        /// Gets the version of the running application.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return GetAssemblyVersion(Assembly.GetEntryAssembly());
            }
        }

        /// <summary>
        /// Gets the exe path.
        /// </summary>
        public static string ExePath
        {
            get
            {
                // Uses the executing assembly, unlike the other properties, which read the entry
                // assembly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Gets the temporary directory used by the LTSR Assistant. This directory
        /// is used to store local copies of Zip report and logs for upload.
        /// If the directory does not exist, then it will be created by this getter.
        /// </summary>
        public static string AppTempDirectory
        {
            get
            {
                // An empty or null cache triggers combining and creating the folder again on every
                // call until it is set.
                if (string.IsNullOrEmpty(mAppTempDirectory))
                {
                    mAppTempDirectory = Path.Combine(Path.GetTempPath(), LTSRConstants.AppTempDataDirectoryRelativePath);
                    FileUtilities.CreateDirectory(mAppTempDirectory);
                }

                return mAppTempDirectory;
            }
        }

        /// <summary>
        /// Gets the LTSR Assistant application data directory, which is <see cref="Environment.SpecialFolder.ApplicationData"/>\Obrotro\LTSRAssistant for roaming
        /// and <see cref="Environment.SpecialFolder.LocalApplicationData"/>\Obrotro\LTSRAssistant for local..
        /// If the directory does not exist, then it will be created by this getter.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                if (mAppDataDirectory == null)
                {
                    var profileType = 0u;

                    var specialFolder = Environment.SpecialFolder.LocalApplicationData;
                    // Profile types 2 and 4 select the roaming folder; any other value, or a
                    // failed call, keeps the local application data folder.
                    if (NativeMethods.GetProfileType(out profileType))
                    {
                        if (profileType == 2u || profileType == 4u)
                        {
                            specialFolder = Environment.SpecialFolder.ApplicationData;
                        }
                    }

                    // For example, a roaming profile gives %APPDATA%\Obrotro\LTSRAssistant.
                    var appdir = Path.Combine(Environment.GetFolderPath(specialFolder), LTSRConstants.AppDataDirectoryRelativePath);
                   
                    FileUtilities.CreateDirectory(appdir);

                    mAppDataDirectory = appdir;
                }


                return mAppDataDirectory;
            }
        }

        /// <summary>
        /// Gets the log file path based on running application.
        /// </summary>
        public static string DefaultLogFilePath
        {
            get
            {
                return mDefaultLogFilePath;
            }
        }

        /// <summary>
        /// Gets the title of the running application.
        /// </summary>
        public static string ProductTitle
        {
            get
            {
                return GetProductTitle(Assembly.GetEntryAssembly());
            }
        }

        /// <summary>
        /// Gets the description of the running application.
        /// </summary>
        public static string Description
        {
            get
            {
                return StaticMethods.GetAttributeValue<AssemblyDescriptionAttribute>(Assembly.GetEntryAssembly(), (a) => a.Description);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the name of the assembly identified by <c>assembly</c>.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        public static string GetAssemblyName(Assembly assembly)
        {
            string assemblyName = null;
            if (assembly != null)
            {
                var name = assembly.GetName();
                if (name != null)
                {
                    assemblyName = name.Name;
                }
            }

            // Returns an empty string instead of null, so callers can build file names without
            // null checks.
            return assemblyName ?? string.Empty;
        }

        /// <summary>
        /// Gets the <c>File</c> version of the assembly identified by
        /// <c>assembly</c>.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        /// <param name="fileExtension"></param>
        public static string GetAssemblyFileVersion(Assembly assembly, string fileExtension=".EXE")
        {
            string fileVersion = null;

            var exePath = GetExePath(assembly);
            var assemblyName = GetAssemblyName(assembly);

            if (!string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(assemblyName))
            {
                // For example, an assembly named Tool in C:\App with the default extension gives
                // C:\App\Tool.EXE.
                var targetfile = Path.Combine(exePath, assemblyName + fileExtension);
                // File names compare without case on Windows; elsewhere the assembly's own file
                // (e.g. Tool.exe) stands for the same name.
                if (!File.Exists(targetfile) && string.Equals(assembly.Location, targetfile, StringComparison.OrdinalIgnoreCase))
                {
                    targetfile = assembly.Location;
                }

                if (File.Exists(targetfile))
                {
                    try
                    {
                        var ver = FileVersionInfo.GetVersionInfo(targetfile);

                        if (ver != null)
                        {
                            fileVersion = ver.FileVersion;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        fileVersion = null;
                    }
                }
            }

            if (fileVersion == null)
            {
                // "0.0" is returned when the file is missing, unreadable by name, or has no file
                // version.
                fileVersion = "0.0";
            }

            return fileVersion;
        }

        /// <summary>
        /// Gets the version of the assembly identified by <c>assembly</c>.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        public static string GetAssemblyVersion(Assembly assembly)
        {
            string assemblyVersion = string.Empty;
            if (assembly != null)
            {
                var name = assembly.GetName();
                if (name != null)
                {
                    assemblyVersion = string.Format("{0}.{1}", name.Version.Major, name.Version.Minor);
                }
            }

            return assemblyVersion;
        }

        /// <summary>
        /// Gets the exe path of the assembly identified by <c>assembly</c>.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        public static string GetExePath(Assembly assembly)
        {
            if (assembly == null)
            {
                return string.Empty;
            }

            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// Gets the log file path based on <c>directory</c> and <c>fileName</c>.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetLogFilePath(string directory, string fileName)
        {
            // The rotation check runs on every lookup, so a large log is moved aside before the
            // returned path is written again.
            var logFilePath = Path.Combine(directory, fileName + ".log");
            CheckLogFileSizeAndDelete(directory, logFilePath);

            return logFilePath;
        }

        /// <summary>
        /// Gets the log file path based on the assembly name of <c>assembly</c>.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static string GetLogFilePath(string directory, Assembly assembly)
        {
            var logFilePath = Path.Combine(directory, GetAssemblyName(assembly) + ".log");
            CheckLogFileSizeAndDelete(directory, logFilePath);

            return logFilePath;
        }

        /// <summary>
        /// Checks if the log file size is greater than set limit; delete the old files if it is
        /// </summary>
        /// <param name="logFilePath">The full path to the file.</param>
        /// <param name="directory">The directory containing file.</param>
        private static void CheckLogFileSizeAndDelete(string directory, string logFilePath)
        {
            const string BackupFileExtension = ".old";

            if (File.Exists(logFilePath))
            {
                if (new FileInfo(logFilePath).Length > LTSRConstants.MaxLogFileSize)
                {
                    try
                    {
                        // Every .old file in the directory is removed, not only this log's backup, so
                        // at most one backup stays per rotation.
                        foreach (var fileName in Directory.GetFiles(directory, "*" + BackupFileExtension))
                        {
                            File.Delete(fileName);
                        }

                        // Archieve log file
                        File.Move(logFilePath, logFilePath + BackupFileExtension);
                    }
                    catch (IOException)
                    {
                        // Another running instance holds the log open; the log is rotated on a
                        // later lookup.
                    }
                }
            }
        }

        /// <summary>
        /// Gets the title of <c>assembly</c>, or the file name of its codebase if it has none.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        public static string GetProductTitle(Assembly assembly)
        {
            if (assembly != null)
            {
                // Falls back to the code base file name when the assembly has no title attribute.
                return GetAttributeValue<AssemblyTitleAttribute>(assembly, (a) => a.Title, Path.GetFileNameWithoutExtension(assembly.CodeBase));
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        ///  Helper method to obtain the attribute values from the assembly.
        /// </summary>
        /// <typeparam name="TAttr"></typeparam>
        /// <param name="assembly"></param>
        /// <param name="resolveFunc"></param>
        /// <param name="defaultResult"></param>
        private static string GetAttributeValue<TAttr>(Assembly assembly, Func<TAttr, string> resolveFunc, string defaultResult = null)
            where TAttr : Attribute
        {
            if(assembly != null)
            {
                var attributes = assembly.GetCustomAttributes(typeof(TAttr), false);
                if (attributes != null)
                {
                    if (attributes.Length > 0)
                    {
                        // Only the first attribute of the type is used when several are present.
                        return resolveFunc((TAttr)attributes[0]);
                    }
                }
            }
            return defaultResult;
        }

        /// <summary>
        /// Returns the current locale name.
        /// </summary>
        public static string GetCurrentLocaleName()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Return the current locale name if it is supported. If not, returns the default locale name - "en-US".
        /// </summary>
        public static string GetLocaleName()
        {
            string currentLocaleName = GetCurrentLocaleName();

            if(LTSRConstants.SupportedLocaleList.Contains(currentLocaleName))
            {
                return currentLocaleName;
            }

            // return default locale.
            return "en-US";
        }

        /// <summary>
        /// Returns the Scan Config file name.
        /// </summary>
        public static string GenerateScanCfgFileName()
        {
            return "LTSR_ScanConfig.xml";
        }

        /// <summary>
        /// Returns a unique file name for the compliance report.
        /// </summary>
        public static string GenerateComplianceReportFileName()
        {
            // Second resolution in UTC; two reports made in the same second share a name.
            return ("LTSR_ComplianceReport_" + DateTime.UtcNow.ToString("yyyy_MM_dd_HHmmss", CultureInfo.InvariantCulture) + ".zip");
        }
        
        /// <summary>
        /// Returns the full path, as a string, for the file to be used for uploading to CIS.
        /// </summary>
        internal static string GenerateCISPackageName(string prefix)
        {
            // Milliseconds are included, for example Prefix_20240101_120000123.zip, placed in the
            // temp folder.
            var fileName = string.Format("{0}_{1}", prefix,
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture));
            
            return Path.Combine(AppTempDirectory, fileName + ".zip");
        }

        /// <summary>
        /// Gets the deployment date based on the creation time of the exe directory.
        /// </summary>
        /// <param name="assembly">The assembly to use.</param>
        public static DateTime GetDeploymentDate(Assembly assembly)
        {
            var RootDirectoryPath = GetExePath(assembly);
            if (string.IsNullOrEmpty(RootDirectoryPath))
            {
                // With no assembly location, the current local time is returned while the other
                // path returns UTC, so the result kinds differ.
                return DateTime.Now;
            }
            else
            {
                return File.GetCreationTimeUtc(RootDirectoryPath);
            }
        }

        #endregion
    }
}
