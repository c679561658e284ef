using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obrotro.LTSRAssistant.Crypto.CertificatePinning;
using Obrotro.LTSRAssistant.Properties;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Crypto
{
    public class CryptoConfiguration
    {
        private CertificatePinSet mCertificatePinSet;
        private HttpsRemoteCertificateValidator mRemoteCertificateValidator;

        // TLS 1.3, which this framework version does not name.
        private const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;

        public CertificatePinSet CertificatePinSet
        {
            get
            {
                return mCertificatePinSet;
            }
        }

        public CryptoConfiguration(string appDataDirectory)
        {
            if (string.IsNullOrEmpty(appDataDirectory))
                throw new ArgumentNullException("appDataDirectory");
            
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entered");

            // Pins are hashed with SHA-256; the size and name constants must match the factory
            // delegate.
            mCertificatePinSet = new CertificatePinSet(HashAlgorithmOutputSizeInBits, HashAlgorithmName, () => { return CreateSHA256HashAlgorithm();  });

            SetSecurityProtocol();

            Logger.TraceVerboseNoSrc("Setting TLS server certificate validation callback");
            mRemoteCertificateValidator = new HttpsRemoteCertificateValidator(mCertificatePinSet);
            // The callback is process-wide in ServicePointManager, so it applies to every HTTPS
            // request until it is removed.
            ServicePointManager.ServerCertificateValidationCallback += mRemoteCertificateValidator.Invoke;
            // Pins are loaded after the callback is attached, so for a short time the validator
            // runs with an empty pin set.
            LoadCertificatePinSet();
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exiting");
        }


        /// <summary>
        /// SecurityProtocol is set to Tls1.1, Tls1.2 and Tls1.3 by default.
        /// If that does not succeed, will try to set to Tls1.1 and Tls1.2.
        /// </summary>
        public static void SetSecurityProtocol()
        {
            try
            {
                // If the OS rejects the combined value, the catch falls back to TLS 1.1 and 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | Tls13;
                // ProtocolType mirrors the last value that was set successfully; it stays at
                // default when both attempts fail.
                ProtocolType = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | Tls13;
            }
            catch
            {
                try
                {
                    // Best effort: If the OS does not support TLS 1.2, this won't work and we catch the exception thrown
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ProtocolType = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch
                {
                    Logger.TraceWarningNoSrc("SecurityProtocol cannot be set to Tls1.2 and Tls1.1 and CIS Server side does not support lower version.");
                    Logger.TraceErrNoSrc("Failed to set TLS SecurityProtocol to TLS 1.1/1.2. TLS is either disabled in registry or not supported by Operating System.");
                }
            }

            Logger.TraceVerboseNoSrc("Setting allowed TLS protocol version to" + ServicePointManager.SecurityProtocol.ToString());
        }

        /// <summary>
        /// Removes the server certificate validation callback added by the constructor.
        /// </summary>
        public void RemoveServerCertificateValidationCallback()
        {
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entry");
            // Unhooks the same bound Invoke delegate that the constructor added, so only this
            // instance's handler is removed.
            ServicePointManager.ServerCertificateValidationCallback -= mRemoteCertificateValidator.Invoke;
        }

        /// <summary>
        /// Event that wraps the server certificate validation callback. This event is fired only for a short interval
        /// that begins at the constructor up to the initialization of certificate pin set.
        /// </summary>
        public event RemoteCertificateValidationCallback RemoteCertificateValidationCallback
        {
            add
            {
                mRemoteCertificateValidator.RemoteCertificateValidationCallback += value;
            }
            remove
            {
                mRemoteCertificateValidator.RemoteCertificateValidationCallback -= value;
            }
        }
        
        private void LoadCertificatePinSet()
        {
            string[] certificates = { Resources.ObrotroSymbolServerCtxSymBase64EncodedCertificate, 
                                        Resources.ObrotroSymbolServerCtxSuppToolsBase64EncodedCertificate,
                                        Resources.ObrotroSymbolServerBase64EncodedCertificate3,
                                        Resources.ObrotroInsightServicesBase64EncodedCertificate,
                                        Resources.ObrotroInsightServicesRttfBase64EncodedCertificate,
                                        Resources.ObrotroInsightServicesStagingBase64EncodedCertificate,
                                        Resources.ObrotroInsightServicesStagingRttfBase64EncodedCertificate
                                    };

            foreach (var item in certificates)
            {
                // Each certificate goes through a temporary .cer file because the certificate is
                // loaded from a path; the file is deleted even when import fails.
                string certPath = FileUtilities.CreateTemporaryFile(".cer");
                try
                {
                    System.IO.File.WriteAllText(certPath, item);
                    var certificate = new X509Certificate(certPath);

                    mCertificatePinSet.Add(certificate);
                }
                finally
                {
                    FileUtilities.SafeDelete(certPath);
                }
            }                
        }

        /// <summary>
        /// SHA256 is used for cryptography.
        /// </summary>
        public const string HashAlgorithmName = "SHA-256";
        public const int HashAlgorithmOutputSizeInBits = 256;
        public static SecurityProtocolType ProtocolType;
        
        public static HashAlgorithm CreateSHA256HashAlgorithm()
        {
            return SHA256.Create();
        }
    }
}
