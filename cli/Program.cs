/*
 * Runs one compliance scan from the command line and sets the process exit code: 2 for bad usage,
 * 1 for a failed scan, a failed upload or any exception, and 0 otherwise. Main applies an optional
 * upload URL from the app settings and initialises the service with logging and its directories.
 * It then loads the scan parameters, optionally overrides the LTSR version and asks for upload
 * credentials before scanning. Scan polls the service's progress properties until the scan
 * completes. Upload listens to the service's status events and waits on the upload task's handle.
 */
using System;
using System.Configuration;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Security;
using System.Threading;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.CISIntegration;
using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Cli
{
    /// <summary>
    /// The console start: runs one compliance scan from a scan-parameters file.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only one or two arguments are accepted. The check runs before the service is
            // touched, so returning 2 here needs no shutdown.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: LTSRAssistant.exe <scan-parameters.xml> [<LTSR version>]");
                return 2;
            }
            // A missing or empty setting keeps the upload URLs as they are, and one setting
            // replaces both. A value that is not an absolute URI throws from new Uri, which sits
            // before the try block, so it is not turned into exit code 1.
            string uploadUrl = ConfigurationManager.AppSettings["UploadServiceUrl"];
            if (!string.IsNullOrEmpty(uploadUrl))
            {
                LTSRConstants.UploadServiceBTSUrl = new Uri(uploadUrl);
                LTSRConstants.UploadServiceRttfUrl = new Uri(uploadUrl);
            }
            // Where the exception handler's native library is absent, this does nothing.
            Utilities.CtxEH.CtxEH.InitializeAndEnableExceptionHandler(false);
            // The instance is taken outside the try so that the finally block can always reach it
            // to shut it down.
            LTSRAssistantService service = LTSRAssistantService.Instance;
            try
            {
                string logDirectory = StaticMethods.AppTempDirectory;
                string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LTSRConstants.AppDataDirectoryRelativePath);
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(appDataDirectory);
                LoggingConfiguration logging = new LoggingConfiguration
                {
                    LogToFile = true,
                    LogFile = StaticMethods.GetLogFilePath(logDirectory, StaticMethods.AssemblyName)
                };
                // The service is initialised with logging and both directories before any other
                // call on it below.
                service.Initialize(logging, StaticMethods.AssemblyName, StaticMethods.AssemblyVersion, StaticMethods.AssemblyFileVersion,
                    StaticMethods.Description, StaticMethods.ProductTitle, StaticMethods.GetDeploymentDate(Assembly.GetEntryAssembly()),
                    logDirectory, appDataDirectory);
                SelfUpdateChecker updateChecker = new SelfUpdateChecker();
                // An available update is only printed; the scan goes ahead either way.
                if (updateChecker.CheckForUpdate())
                {
                    Console.WriteLine("{0}: {1} {2}", updateChecker.DialogTitle, updateChecker.DialogMessage, updateChecker.UpdateUrl);
                }
                ComplianceScanParameters parameters = service.LoadConfiguration(args[0]);
                if (args.Length > 1)
                {
                    // The second argument takes precedence over the LTSR version read from the
                    // parameters file.
                    parameters.LTSRVersion = args[1];
                }
                if (parameters.UploadReportToCIS)
                {
                    // Validate requires the upload credential before the scan starts.
                    parameters.CISCredential = ReadCredential();
                }
                if (!Scan(service, parameters))
                {
                    return 1;
                }
                // The upload runs only after a successful scan and reuses the credential read
                // before it.
                if (parameters.UploadReportToCIS && !Upload(service, parameters.CISCredential, parameters.SupportCase))
                {
                    return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message is shown. The finally block still shuts the service down and
                // disables the handler.
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
            finally
            {
                service.Shutdown();
                Utilities.CtxEH.CtxEH.DisableExceptionHandler();
            }
        }

        private static bool Scan(LTSRAssistantService service, ComplianceScanParameters parameters)
        {
            // No callback or state is passed, so completion is detected by polling IsCompleted
            // below.
            AsyncComplianceScanResult scan = (AsyncComplianceScanResult)service.BeginScan(parameters, null, null);
            string lastProgress = null;
            while (!service.IsCompleted)
            {
                string progress = string.Format("[{0}/{1}] {2}", service.ProgressValue, service.ProgressMaximum, service.ProgressMessage);
                // A line is printed only when the progress text changes, so polling every 200 ms
                // does not repeat the same line.
                if (progress != lastProgress)
                {
                    Console.WriteLine(progress);
                    lastProgress = progress;
                }
                Thread.Sleep(200);
            }
            service.EndScan(scan);
            // The loop can end before the final progress was printed, so the last state is printed
            // once after EndScan.
            Console.WriteLine("[{0}/{1}] {2}", service.ProgressValue, service.ProgressMaximum, service.ProgressMessage);
            if (scan.AbnormalTermination)
            {
                Console.Error.WriteLine("The scan ended abnormally: " + scan.StoredException.Message);
                return false;
            }
            // A scan-only run produces just the scan file; otherwise the HTML report, XML report
            // and upload package paths are printed.
            if (parameters.ScanOnly)
            {
                Console.WriteLine("Scan file: " + parameters.ScanXmlFile);
            }
            else
            {
                Console.WriteLine("HTML report: " + service.ReportHtmlFile);
                Console.WriteLine("XML report: " + service.ReportXmlFile);
                Console.WriteLine("Upload package: " + service.ReportCISPackage);
            }
            return true;
        }

        private static PSCredential ReadCredential()
        {
            Console.Write("User name: ");
            // A null from ReadLine, at the end of input, becomes an empty user name or password.
            string userName = Console.ReadLine() ?? string.Empty;
            Console.Write("Password: ");
            SecureString password = new SecureString();
            // The password is read as a plain line and copied into the SecureString one character
            // at a time.
            foreach (char c in Console.ReadLine() ?? string.Empty)
            {
                password.AppendChar(c);
            }
            return new PSCredential(userName, password);
        }

        private static bool Upload(LTSRAssistantService service, PSCredential credential, string supportCase)
        {
            bool succeeded = false;
            service.UploadStatusEvent += (sender, e) =>
            {
                Console.WriteLine("[{0}%] {1}: {2}", e.Progress, e.UploadState, e.Message);
                // The |= keeps succeeded true once any event has reported STATUS_COMPLETE,
                // whatever states follow.
                succeeded |= e.UploadState == UPLOADSTATUS.STATUS_COMPLETE;
            };
            var task = service.UploadCISPackage(credential, supportCase);
            // Blocks until the task's async result is signalled.
            task.AsyncResult.AsyncWaitHandle.WaitOne();
            // The task reports a failure without its own message from its completion callback,
            // which runs just after the wait handle is signalled.
            Thread.Sleep(500);
            return succeeded;
        }
    }
}
