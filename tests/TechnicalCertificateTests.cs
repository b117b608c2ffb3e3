/*
 * Drives TechnicalCertificate from request to installed certificate against a throwaway CA built
 * with BouncyCastle. The static constructor points XDG_CONFIG_HOME at a fresh temp directory and
 * creates three CurrentUser stores before any test runs, then makes the CA key pair and its
 * self-signed certificate. SignRequest reads a PEM PKCS#10 request, has Issue sign a certificate
 * for its subject and key, and returns it as PEM for acceptResponse. The tests check the request
 * itself, rejection of wrong responses, a PFX round trip and repeat-free installs into stores.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.dalnerix.cdc;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace com.dalnerix.cdc.Tests
{
    /// <summary>
    /// The wizard's jobs, called on TechnicalCertificate as MainWindow calls them. Mono keeps the
    /// CurrentUser stores and key containers under XDG_CONFIG_HOME, so each run gets its own.
    /// </summary>
    public class TechnicalCertificateTests
    {
        /// <summary>
        /// Shared by every test; caKeys.Private signs every certificate that Issue makes.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair caKeys;
        private static readonly Org.BouncyCastle.X509.X509Certificate caCert;

        static TechnicalCertificateTests()
        {
            string config = Path.Combine(Path.GetTempPath(), "cdc-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(config);
            // Set before any X509Store is touched, so all stores and key containers of this run
            // land in the new directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // The stores that Windows always has; AddressBook is left out to stay missing.
            foreach (var name in new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority })
            {
                // Opening with ReadWrite makes the store exist, so later installs into it succeed.
                new X509Store(name, StoreLocation.CurrentUser).Open(OpenFlags.ReadWrite);
            }
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            caKeys = keyGen.GenerateKeyPair();
            // Issue signs with caKeys.Private, so caKeys must be assigned first; subject equals
            // issuer here, making this the self-signed root.
            caCert = Issue(new X509Name("CN=Test CA"), caKeys.Public);
        }

        private static Org.BouncyCastle.X509.X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey)
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            // The issuer is fixed whatever the subject, so each issued certificate names caCert as
            // its issuer.
            gen.SetIssuerDN(new X509Name("CN=Test CA"));
            gen.SetSubjectDN(subject);
            gen.SetPublicKey(publicKey);
            // Valid from one day back to 365 days ahead, so a clock a little off still sees it as
            // current.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(365));
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKeys.Private));
        }

        /// <summary>The CA's answer to a PEM request, as PEM text.</summary>
        private static string SignRequest(string csrPem)
        {
            // Subject and public key are copied straight from the request; its signature is not
            // checked here.
            var info = ReadRequest(csrPem).GetCertificationRequestInfo();
            var cert = Issue(info.Subject, PublicKeyFactory.CreateKey(info.SubjectPublicKeyInfo));
            var text = new StringWriter();
            var pw = new PemWriter(text);
            pw.WriteObject(cert);
            // Flushing makes the StringWriter hold the whole PEM block before it is read out.
            pw.Writer.Flush();
            return text.ToString();
        }

        private static Pkcs10CertificationRequest ReadRequest(string csrPem)
        {
            return (Pkcs10CertificationRequest)new PemReader(new StringReader(csrPem)).ReadObject();
        }

        /// <summary>
        /// A certificate accepted with its key. Mono's certificate (BoringSSL) silently drops a key one
        /// of whose private values starts with a zero byte, about one key in 40; .NET Framework keeps
        /// it. So such a key is left and a new one tried, a few times at most.
        /// </summary>
        private static TechnicalCertificate Accepted(string id)
        {
            TechnicalCertificate userCert = null;
            // Stops once a certificate holds a private key or after five tries, so the result may
            // still lack a key.
            for (int attempt = 0; attempt < 5 && (userCert == null || !userCert.getCertificate().HasPrivateKey); attempt++)
            {
                userCert = new TechnicalCertificate(2048);
                // The response is issued for the key that prepareCsr just made, so acceptResponse
                // can pair them.
                userCert.acceptResponse(SignRequest(userCert.prepareCsr(id)));
            }
            return userCert;
        }

        [Fact]
        public void RequestIsSignedPkcs10ForUserId()
        {
            var csr = ReadRequest(new TechnicalCertificate(2048).prepareCsr("jan.kowalski"));

            Assert.Equal("CN=jan.kowalski", csr.GetCertificationRequestInfo().Subject.ToString());
            // Verify checks the request's signature against the public key inside it, proving the
            // requester holds the private key.
            Assert.True(csr.Verify());
        }

        [Fact]
        public void AcceptAttachesKeyToIssuedCertificateOnly()
        {
            var userCert = new TechnicalCertificate(2048);
            string csrPem = userCert.prepareCsr("jan.kowalski");

            // Handing back the request instead of a certificate must fail.
            Assert.ThrowsAny<Exception>(() => userCert.acceptResponse(csrPem));
            // A certificate for another instance's key must be refused with this exact exception
            // type.
            Assert.Throws<CryptographicUnexpectedOperationException>(() =>
                userCert.acceptResponse(SignRequest(new TechnicalCertificate(2048).prepareCsr("jan.kowalski"))));

            var accepted = Accepted("jan.kowalski").getCertificate();
            Assert.Contains("CN=jan.kowalski", accepted.Subject);
            Assert.True(accepted.HasPrivateKey);
        }

        [Fact]
        public void SavedPfxOpensWithItsPassword()
        {
            var cert = Accepted("jan.kowalski").getCertificate();

            // Exported and read back with the same password, as a saved PFX file would be.
            var saved = new X509Certificate2(cert.Export(X509ContentType.Pfx, "tajne"), "tajne");

            Assert.Equal(cert.Thumbprint, saved.Thumbprint);
            Assert.True(saved.HasPrivateKey);
        }

        [Fact]
        public void InstallAddsCertificatesOnceToExistingStores()
        {
            var userCert = Accepted("anna.nowak");
            string caFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cer");
            File.WriteAllBytes(caFile, caCert.GetEncoded());

            // The static form installs a certificate from a file path rather than from the
            // instance.
            TechnicalCertificate.addCertToStore(caFile, StoreName.Root);
            userCert.addCertToStore(StoreName.My, StoreLocation.CurrentUser);
            // The second install must not add a copy; the count below expects one.
            userCert.addCertToStore(StoreName.My, StoreLocation.CurrentUser);

            Assert.Equal(1, Count(StoreName.Root, new X509Certificate2(caFile).Thumbprint));
            Assert.Equal(1, Count(StoreName.My, userCert.getCertificate().Thumbprint));
            // AddressBook was never created, so opening it for the install throws.
            Assert.ThrowsAny<CryptographicException>(() =>
                userCert.addCertToStore(StoreName.AddressBook, StoreLocation.CurrentUser));
        }

        private static int Count(StoreName name, string thumbprint)
        {
            var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so certificates count whether or not their chain validates.
            int count = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count;
            store.Close();
            return count;
        }
    }
}
