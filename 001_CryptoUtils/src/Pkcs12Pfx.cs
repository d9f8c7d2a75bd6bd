/*
 * Packs an encrypted private key and its certificate, optionally with the issuer certificate, into
 * a PKCS#12 blob protected by the same password. Any failure returns null.
 */
namespace CryptoUtils
{
    #region using
    using System;
    using System.IO;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    #endregion using
    public class Pkcs12Pfx
    {
        public byte[] Generar(byte[] llave, byte[] cer, string password, byte[] certificadoEmisor,
            byte[] certificadoRoot, int CertificatesIntro)
        {
            try
            {
                // llave must be an encrypted private key that the password decrypts. A wrong
                // password or an unsupported format throws, and the method then returns null.
                var key_param = PrivateKeyFactory.DecryptKey(password.ToCharArray(),
                    llave);
                var _keypair = new AsymmetricKeyEntry(key_param);

                var cert = new X509CertificateParser().ReadCertificate(cer);
                var caCert = new X509CertificateParser().ReadCertificate(certificadoEmisor);

                var store = new Pkcs12StoreBuilder().Build();
                // CertificatesIntro sets the chain length: 1 stores only the end certificate and 2
                // adds the issuer. A value of 0 or less makes the array creation or indexing
                // throw, so null is returned.
                var chain = new X509CertificateEntry[CertificatesIntro];
                chain[0] = new X509CertificateEntry(cert);
                if (CertificatesIntro > 1)
                    chain[1] = new X509CertificateEntry(caCert);

                store.SetKeyEntry("Pkcs12Cache", _keypair, chain);

                var memory = new MemoryStream();
                store.Save(memory, password.ToCharArray(), new SecureRandom());
                var ret = memory.ToArray();

                memory.Flush();
                memory.Close();

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
