/*
 * Holds a thread-safe set of pinned certificates. Each pin is the upper-case hex digest of a
 * certificate's raw data under one hash algorithm chosen at construction. Contains, Add and Remove
 * hash the given certificate with a fresh algorithm instance from the factory and look the digest
 * up in the shared set under mInstanceLock. Load validates an XML pin-set document against an
 * embedded schema and checks each entry's algorithm name, hex format and uniqueness. It swaps in
 * the new set only after every entry passes. Save writes a snapshot of the set in the same format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Properties;
using System.Xml.Serialization;
using Obrotro.LTSRAssistant.Crypto.CertificatePinning.SerializedObjects;
using System.Xml;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Crypto.CertificatePinning
{
    public class CertificatePinSet
    {
        private HashSet<String> mHashes;
        private Int32 mHashStringLength;
        private String mHashAlgorithmName;
        private Regex mHashValuePattern;
        private Func<HashAlgorithm> mHashFactoryMethod;

        private readonly Object mInstanceLock = new Object();

        public CertificatePinSet(
            Int32 hashSizeInBits,
            String hashAlgorithmName,
            Func<HashAlgorithm> hashFactoryMethod)
        {
            mHashes = new HashSet<String>();
            // Each byte is two hex digits, so 256 bits gives 64 characters and the pattern
            // ^[0-9A-F]{64}$; lower-case hex never matches.
            mHashStringLength = hashSizeInBits / 4;
            mHashAlgorithmName = hashAlgorithmName;
            mHashValuePattern = new Regex(String.Format("^[0-9A-F]{{{0}}}$", mHashStringLength));
            mHashFactoryMethod = hashFactoryMethod;
        }

        public CertificatePinSet(
            Int32 hashSizeInBits,
            String hashAlgorithmName,
            Func<HashAlgorithm> hashFactoryMethod,
            HashSet<String> collection)
            : this(hashSizeInBits, hashAlgorithmName, hashFactoryMethod)
        {
            // Construction fails with ArgumentException on the first value that does not match the
            // pattern, such as lower-case or wrong-length hex.
            foreach (var hash in collection)
            {
                if (!mHashValuePattern.IsMatch(hash))
                {
                    throw new ArgumentException(String.Format(Message.Exception_InvalidCertificateHashValueInCollection, hash), "collection");
                }
                mHashes.Add(hash);
            }
        }

        private String ComputeHash(X509Certificate certificate)
        {
            var hashAlgorithm = mHashFactoryMethod();
            hashAlgorithm.Initialize();
            // Hashes the certificate's raw bytes and writes each byte with {0:X2}, the same
            // upper-case format that the pattern and the stored pins use, so plain string lookup
            // works.
            var hash = hashAlgorithm.ComputeHash(certificate.GetRawCertData());

            var hashString = new StringBuilder();
            foreach (var b in hash)
            {
                hashString.AppendFormat("{0:X2}", b);
            }
            return hashString.ToString();
        }

        public Boolean Contains(X509Certificate certificate)
        {
            lock (mInstanceLock)
            {
                // Contains hashes inside the lock, while Add and Remove hash first and lock only
                // around the set change.
                return mHashes.Contains(ComputeHash(certificate));
            }
        }

        public Boolean Add(X509Certificate certificate)
        {
            var hash = ComputeHash(certificate);
            lock (mInstanceLock)
            {
                return mHashes.Add(hash);
            }
        }

        public Boolean Remove(X509Certificate certificate)
        {
            var hash = ComputeHash(certificate);
            lock (mInstanceLock)
            {
                return mHashes.Remove(hash);
            }
        }

        protected XmlSerializer XmlSerializer
        {
            get
            {
                // A new serializer is built on every access.
                return new XmlSerializer(typeof(SerializedCertificatePinSet));
            }
        }

        public void Load(String file)
        {
            // Errors from opening the file occur before the try block and are not wrapped. Errors
            // while reading are rethrown as XmlException naming the file.
            using (var reader = XmlReader.Create(file, null))
            {
                try
                {
                    Load(reader);
                }
                catch (Exception innerException)
                {
                    throw new XmlException(String.Format(Message.Exception_CannotLoadCertificatePinSetFile, file), innerException);
                }
            }
        }

        public void Load(XmlReader reader)
        {
            var hashes = new HashSet<String>();

            // The schema text comes from resources. Reading through settings with
            // ValidationType.Schema makes schema violations throw during deserialization.
            using (var validatingReader = new XmlStringReaderFactory(Resources.CertificatePinSetXmlSchema).Create())
            {
                var settings = new XmlReaderSettings();
                settings.Schemas.Add(null, validatingReader);
                settings.ValidationType = ValidationType.Schema;

                var serializer = this.XmlSerializer;

                using (var pinSetReader = XmlReader.Create(reader, settings))
                {
                    // CanDeserialize checks that the reader is positioned on a pinset root before
                    // deserializing.
                    if (!serializer.CanDeserialize(pinSetReader))
                    {
                        throw new XmlException(Message.Exception_CannotParseCertificatePinSetDocument);
                    }
                    var pinSet = (SerializedCertificatePinSet)serializer.Deserialize(pinSetReader);
                    foreach (var certificate in pinSet.Pinset)
                    {
                        if (!this.mHashAlgorithmName.Equals(certificate.Hash.AlgorithmName))
                        {
                            throw new XmlException(String.Format(Message.Exception_InvalidHashAlgorithmNameInCertificatePinSetDocument, certificate.Hash.AlgorithmName));
                        }
                        if (!mHashValuePattern.IsMatch(certificate.Hash.HashValue))
                        {
                            throw new XmlException(String.Format(Message.Exception_InvalidHashValueInCertificatePinSetDocument, certificate.Hash.HashValue));
                        }
                        // A value listed twice, for example the same hash under two certificate
                        // elements, fails the whole load.
                        if (hashes.Contains(certificate.Hash.HashValue))
                        {
                            throw new XmlException(Message.Exception_DuplicateHashValueInCertificatePinSetDocument);
                        }
                        hashes.Add(certificate.Hash.HashValue);
                    }
                    // Entries are collected in a local set and published by a single reference
                    // assignment, so a document that fails any check leaves the current pins
                    // unchanged.
                    lock (mInstanceLock)
                    {
                        mHashes = hashes;
                    }
                }
            }
        }

        public void Save(String file)
        {
            using (var writer = XmlWriter.Create(file, null))
            {
                try
                {
                    Save(writer);
                }
                catch (Exception innerException)
                {
                    throw new XmlException(String.Format(Message.Exception_CannotSaveCertificatePinSetFile, file), innerException);
                }
            }
        }

        public void Save(XmlWriter writer)
        {
            var serializer = this.XmlSerializer;

            var list = new List<Obrotro.LTSRAssistant.Crypto.CertificatePinning.SerializedObjects.Certificate>(mHashes.Count);
            lock (mInstanceLock)
            {
                foreach (var hashValue in mHashes)
                {
                    // Each entry is written with this instance's algorithm name, so loading the
                    // file into a set built with the same name passes the algorithm check.
                    list.Add(new Obrotro.LTSRAssistant.Crypto.CertificatePinning.SerializedObjects.Certificate() { Hash = new Hash() { AlgorithmName = this.mHashAlgorithmName, HashValue = hashValue } });
                }
            }

            // Serialization runs outside the lock, on the snapshot list.
            var pinSet = new SerializedCertificatePinSet() { Pinset = list.ToArray() };
            serializer.Serialize(writer, pinSet);
        }
    }
}
