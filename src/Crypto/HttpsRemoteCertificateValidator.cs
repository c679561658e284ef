/*
 * Decides whether an HTTPS server certificate is accepted, with Invoke shaped as a
 * RemoteCertificateValidationCallback. A certificate is accepted only when the platform's chain
 * and name checks report no errors and one more condition holds. Either its hash is already in the
 * CertificatePinSet, or a handler of the RemoteCertificateValidationCallback event approves it.
 * Rejections are logged under a connection label from GetConnectionIdentifier. When both the
 * certificate and the chain exist, the log also breaks down the policy error flags and the status
 * of each chain element.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Reflection;
using Obrotro.LTSRAssistant.Crypto.CertificatePinning;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Crypto
{
    public class HttpsRemoteCertificateValidator
    {
        /// <summary>
        /// Raised only for certificates that are valid but not pinned, and its return value becomes
        /// the result. With several subscribers, the multicast delegate returns the last handler's
        /// result.
        /// </summary>
        public event RemoteCertificateValidationCallback RemoteCertificateValidationCallback;

        private CertificatePinSet pinSet;

        public HttpsRemoteCertificateValidator(CertificatePinSet pinSet)
        {
            this.pinSet = pinSet;
        }

        public bool Invoke(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entering", sender, certificate, chain, sslPolicyErrors);

            // Set before every return so the finally block logs the actual outcome.
            var result = false;

            try
            {
                var connectionIdentifier = this.GetConnectionIdentifier(sender);
                var connectionPrefix = string.Format("HTTPS connection [{0}]: ", connectionIdentifier);

                // Any policy error, such as a name mismatch, rejects the certificate even if it is
                // pinned; pinning adds a check on top of normal validation.
                if (certificate != null && chain != null && sslPolicyErrors == SslPolicyErrors.None)
                {
                    // Compares the certificate's digest with the pins; the outer condition has
                    // already established that the chain is valid.
                    if (this.pinSet.Contains(certificate))
                    {
                        Logger.TraceVerboseNoSrc("{0}The remote server's certificate and certificate chain are valid and the remote server's certificate is already pinned.", connectionPrefix);
                        result = true;
                    }
                    else
                    {
                        // Without a handler, an unpinned certificate is always rejected.
                        if (this.RemoteCertificateValidationCallback != null)
                        {
                            Logger.TraceVerboseNoSrc(
                                "{0}The remote server's certificate and certificate chain are valid but the remote server's certificate is not pinned. Remote certificate details: {1}",
                                connectionPrefix,
                                certificate);

                            // The handler gets the original arguments, so it can show the
                            // certificate details before deciding.
                            var userResponse = this.RemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);

                            Logger.TraceVerboseNoSrc("{0}User has {1} the connection.", connectionPrefix, userResponse ? "allowed" : "canceled");

                            result = userResponse;
                        }
                        else
                        {
                            Logger.TraceErrNoSrc("Internal error: Certificate pinning is not set up correctly.");
                            result = false;
                        }
                    }
                    return result;
                }
                // Execution reaches here only when the certificate or the chain is null or some
                // policy error is set.
                result = false;

                if (certificate == null)
                {
                    Logger.TraceWarningNoSrc("{0}: Certificate is null", connectionPrefix);
                }
                if (chain == null)
                {
                    Logger.TraceWarningNoSrc("{0}: Certificate chain is null", connectionPrefix);
                }
                // Detailed error logging needs both objects, so when either is null only the null
                // warnings are written.
                if (certificate != null && chain != null)
                {
                    this.LogServerCertificateSslPolicyErrors(connectionPrefix, certificate, chain, sslPolicyErrors);
                }

                return result;
            }
            finally
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "returning {0}", result);
            }
        }

        /// <summary>
        /// Writes nothing for NoError entries. For other entries it writes the status text, if any,
        /// and the flags as eight hex digits.
        /// </summary>
        private void FormatCertificateChainStatus(StringBuilder output, string prefix, X509ChainStatus chainStatus)
        {
            if (chainStatus.Status != X509ChainStatusFlags.NoError)
            {
                if (!string.IsNullOrEmpty(chainStatus.StatusInformation))
                {
                    output.AppendFormat("{0} status information: {1}", prefix, chainStatus.StatusInformation);
                    output.AppendLine();
                }
                output.AppendFormat("{0} status flags: 0x{1:X8}", prefix, (uint)chainStatus.Status);
                output.AppendLine();
            }
        }

        /// <summary>
        /// Returns an empty string when no ChainStatus entry reports an error; the caller's warning
        /// then ends with just the line break.
        /// </summary>
        private string FormatServerCertificateChainErrors(X509Chain chain)
        {
            var errorsDetected = false;
            foreach (var elementStatus in chain.ChainStatus)
            {
                if (elementStatus.Status != X509ChainStatusFlags.NoError)
                {
                    errorsDetected = true;
                    break;
                }
            }
            if (!errorsDetected)
            {
                return string.Empty;
            }

            var output = new StringBuilder();

            output.AppendFormat("Problems were detected in the remote server's certificate chain:");
            output.AppendLine();

            output.AppendFormat("Number of certificate chain elements: {0}", chain.ChainElements.Count);
            output.AppendLine();

            // certIndex labels elements in chain order, starting at Certificate[0] for the first
            // element.
            var certIndex = 0;
            foreach (var certElement in chain.ChainElements)
            {
                // we just put here some well known information then user needs to check certificate and CA cert
                // if it relates to chain level issue
                var certPrefix = string.Format("Certificate[{0}]", certIndex);
                output.AppendFormat("{0}: {1}", certPrefix, certElement.Certificate);

                if (!string.IsNullOrEmpty(certElement.Information))
                {
                    output.AppendFormat("{0} problem information: {1}", certPrefix, certElement.Information);
                    output.AppendLine();
                }

                if (certElement.ChainElementStatus.Length > 0)
                {
                    output.AppendFormat("Problems were detected in {0}:", certPrefix);
                    output.AppendLine();
                    foreach (var chainStatus in certElement.ChainElementStatus)
                    {
                        this.FormatCertificateChainStatus(output, certPrefix, chainStatus);
                    }
                }

                certIndex++;
            }
            return output.ToString();
        }

        private void LogServerCertificateSslPolicyErrors(string prefix, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Each flag is tested separately, so one call can log up to three warnings.
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            {
                // Chain details are built only when the chain-errors flag is set.
                var certChainErrors = FormatServerCertificateChainErrors(chain);
                Logger.TraceWarningNoSrc("{0}The remote server's certificate chain is invalid.{1}{2}", prefix, Environment.NewLine, certChainErrors);
            }

            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                Logger.TraceWarningNoSrc("{0}The host name in the remote server's certificate \"{1}\" does not match the host name in the request URI. Remote server certificate details: {2}", prefix, certificate.Subject, certificate);
            }

            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            {
                Logger.TraceWarningNoSrc("{0}The remote server's certificate is not available.", prefix);
            }
        }

        private string GetConnectionIdentifier(object sender)
        {
            string identifier = null;

            if (sender != null)
            {
                HttpWebRequest webRequest = sender as HttpWebRequest;
                if (webRequest != null)
                {
                    var requestUri = webRequest.RequestUri;
                    if (requestUri != null)
                    {
                        // Uri.ToString adds the trailing slash, and Authority omits a default
                        // port.
                        identifier = new Uri(requestUri.Scheme + "://" + requestUri.Authority).ToString();
                    }
                }

                // fallback on just calling ToString on the sender
                if (string.IsNullOrEmpty(identifier))
                {
                    identifier = sender.ToString();
                }
            }
            else
            {
                identifier = "null";
            }

            return identifier;
        }

        private void LogServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, bool isValid)
        {
            var connectionInfo = GetConnectionIdentifier(sender);

            if (isValid)
            {
                Logger.TraceVerboseNoSrc("TLS connection [{0}]: remote server certificate had no errors {1} {2}", connectionInfo, Environment.NewLine, certificate);
                return;
            }

            this.LogServerCertificateSslPolicyErrors(connectionInfo, certificate, chain, sslPolicyErrors);
        }
    }
}
