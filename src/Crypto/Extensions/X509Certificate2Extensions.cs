/*
 * Extension methods that return a certificate's digest as upper-case hex, the same format
 * CertificatePinSet stores, plus a SHA-256 shortcut that disposes the algorithm it creates.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;

namespace Obrotro.LTSRAssistant.Crypto.Extensions
{
    public static class X509Certificate2Extensions
    {
        public static string GetCertificateHash(this X509Certificate2 certificate, HashAlgorithm hashAlgorithm)
        {
            byte[] certData = certificate.GetRawCertData();
            hashAlgorithm.Initialize();
            var hash = hashAlgorithm.ComputeHash(certData);

            // Capacity is the exact hex length; for example, 256 bits / 4 = 64 characters.
            var hashString = new StringBuilder(hashAlgorithm.HashSize / 4);
            foreach (byte b in hash)
            {
                hashString.AppendFormat("{0:X2}", b);
            }

            return hashString.ToString();
        }

        public static string GetCertificateSHA256Hash(this X509Certificate2 certificate)
        {
            using (var hashAlgorithm = CryptoConfiguration.CreateSHA256HashAlgorithm())
            {
                return GetCertificateHash(certificate, hashAlgorithm);
            }
        }
    }
}
