/*
 * Holds one RSA key pair made with BouncyCastle and turns it into a PEM PKCS#10 request. When the
 * issued PEM certificate arrives, it joins that certificate to the private key as a .NET
 * X509Certificate2 that can be installed in Windows stores. Calls go constructor, prepareCsr,
 * acceptResponse, then getCertificate or the instance addCertToStore; until acceptResponse
 * succeeds, the certificate is null. Every addCertToStore overload ends in the one that takes an
 * X509Certificate2, which skips certificates whose thumbprint is already in the store.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security.Certificates;
using System.Text;
using System.IO;

namespace com.dalnerix.cdc
{
    public class TechnicalCertificate
    {
        private AsymmetricCipherKeyPair keyPair;
        private X509Certificate2 certificate;

        public TechnicalCertificate(int keySize)
        {
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            // Key size is in bits, with a fresh SecureRandom; MainWindow passes 2048.
            keyGen.Init(new  KeyGenerationParameters(new SecureRandom(), keySize));
            keyPair = keyGen.GenerateKeyPair();
        }

        public string prepareCsr(string CN)
        {
            // The subject is only a common name; for example, the ID user01 gives CN=user01.
            X509Name name = new X509Name("CN=" + CN);
            // Signs the request with the private key using SHA-1 with RSA; no attributes are
            // added.
            var csr = new Pkcs10CertificationRequest(
                "SHA1WITHRSA",
                name, keyPair.Public, null, keyPair.Private);
            // Checks the request's signature with the public key; a null return is reported as an
            // error by MainWindow.
            if (!csr.Verify())
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            PemWriter pw = new PemWriter(new StringWriter(sb));
            pw.WriteObject(csr);
            // Flushes so the StringBuilder holds the whole PEM text before ToString.
            pw.Writer.Flush();
            return sb.ToString();
        }

        public X509Certificate2 acceptResponse(string certResponse)
        {
            // Imports the private key into the CSP's default key container with PersistKeyInCsp
            // set, so the key stays in the CSP beyond this object. The cast holds because
            // RsaKeyPairGenerator yields CRT private keys.
            var cspparams = new CspParameters();
            cspparams.Flags = CspProviderFlags.UseDefaultKeyContainer;
            var rsaProvider = new RSACryptoServiceProvider(cspparams);
            rsaProvider.PersistKeyInCsp = true;
            var privateKeyParams = DotNetUtilities.ToRSAParameters(
                (RsaPrivateCrtKeyParameters) keyPair.Private);
            rsaProvider.ImportParameters(privateKeyParams);

            PemReader reader = new PemReader(new StringReader(certResponse));
            // ReadObject returns the first PEM object. A non-certificate object makes the cast
            // throw, and text with no PEM object gives null, which fails at GetPublicKey.
            Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)reader.ReadObject();

            // The private key is attached only to a certificate issued for this instance's key.
            if (!cert.GetPublicKey().Equals(keyPair.Public))
            {
                throw new CryptographicUnexpectedOperationException(
                    "klucz publiczny certyfikatu nie odpowiada kluczowi żądania");
            }
            // CopyWithPrivateKey returns a new instance carrying the key, and that instance is
            // kept for getCertificate.
            certificate = new X509Certificate2(DotNetUtilities.ToX509Certificate(cert)).CopyWithPrivateKey(rsaProvider);
            return certificate;
        }

        public X509Certificate2 getCertificate()
        {
            return certificate;
        }

        public void addCertToStore(StoreName storeName, StoreLocation storeLocation)
        {
            // Passes the accepted certificate, which is null before acceptResponse.
            addCertToStore(certificate, storeName, storeLocation);
        }

        public static void addCertToStore(string pathToFile, StoreName storeName)
        {
            // Certificate files always go to the current user's stores.
            addCertToStore(pathToFile, storeName, StoreLocation.CurrentUser);
        }

        public static void addCertToStore(string pathToFile, StoreName storeName, StoreLocation storeLocation)
        {
            X509Certificate2 cert = new X509Certificate2(pathToFile);
            addCertToStore(cert, storeName, storeLocation);
        }

        public static void addCertToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            byte[] exported;
            // A certificate with a private key is round-tripped through PFX bytes, using the same
            // password both ways, and re-imported with PersistKeySet so its key remains after this
            // object is gone.
            if (cert.HasPrivateKey)
            {
                exported = cert.Export(X509ContentType.Pfx, "");
                cert = new X509Certificate2(exported, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                // OpenExistingOnly makes Open throw if the store does not exist; the finally block
                // closes the store either way.
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                // A thumbprint already in the store is not added again, so repeated runs add no
                // copies.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
                { 
                    store.Add(cert);
                }
            }
            finally
            {
                store.Close();
            }
        }
    }
}
