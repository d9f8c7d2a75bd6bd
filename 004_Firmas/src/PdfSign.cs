/*
 * Adds a detached PKCS#7 signature to PDF bytes and returns the signed PDF as a MemoryStream. The
 * main path loads the private key and chain from PKCS#12 bytes with BouncyCastle, reserves room in
 * the PDF for the signature, hashes the remaining bytes with SHA-256, and builds the signature
 * with an OCSP response and a timestamp client. If any step of that path throws, control falls to
 * a simpler method that signs the same bytes through .NET SignedCms with no timestamp. Two
 * parallel pairs of methods do this, and they differ in where the reason and location come from.
 * The caller reads the ref string MethodUsed to learn which path produced the result.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;
using SignedCms = System.Security.Cryptography.Pkcs.SignedCms;
using CmsSigner = System.Security.Cryptography.Pkcs.CmsSigner;

namespace Firmas
{
    public class PdfSign
    {

        /// <summary>
        /// Returns the encoded OCSP response for the first certificate in the PKCS#12 chain,
        /// checked against the second certificate. It returns null when the store has no
        /// private-key entry, the chain has fewer than two certificates, or urlOcsp is null or
        /// empty. A wrong password or unreadable store throws from Load.
        /// </summary>
        public byte[] ValidaCertificadoOcsp(string urlOcsp, byte[] pkcs12, byte[] certificado, string password)
        {
            System.IO.Stream inPfx = new MemoryStream(pkcs12);


            Pkcs12Store pk12 = null;
            string alias = null;
            pk12 = new Pkcs12StoreBuilder().Build();
            pk12.Load(inPfx, password.ToCharArray());
            // The first alias that holds a private key wins, and any later key entries are
            // ignored.
            foreach (string aliasTmp in pk12.Aliases)
            {
                if (pk12.IsKeyEntry(aliasTmp) && pk12.GetKey(aliasTmp).Key.IsPrivate)
                {
                    alias = aliasTmp;
                    break;
                }
            }

            inPfx.Flush();
            inPfx.Close();
            if (pk12 != null && alias != null)
            {
                ICipherParameters privateKey = pk12.GetKey(alias).Key;
                X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
                X509Certificate[] chain = new X509Certificate[ce.Length];
                for (int k = 0; k < ce.Length; ++k)
                    chain[k] = ce[k].Certificate;

                OcspClientBouncyCastle ocs = null;
                // The OCSP client needs both chain[0] and chain[1], so a single self-contained
                // certificate cannot be checked here.
                if (chain.Length >= 2)
                {
                    if (!string.IsNullOrEmpty(urlOcsp))
                    {
                        ocs = new OcspClientBouncyCastle(chain[0], chain[1], urlOcsp);
                        return ocs.GetEncoded();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Signs with the PKCS#12 key and embeds an OCSP response and a TSA timestamp. On success
        /// MethodUsed names urlTsa. On any exception the work is redone by FirmarPdfInvisible, and
        /// that stream is returned in place of bais. respOcspSign is read and written: a non-null
        /// value is reused, and a fetched response is stored back for the caller's next call.
        /// </summary>
        public virtual MemoryStream FirmarPdfByTsa(string urlOcsp, string urlTsa, byte[] archivo, byte[] pkcs12, byte[] certificado, string password, string horaFirmas, DateTime horaFirma, ref byte[] respOcspSign, ref string MethodUsed, bool esMultiple)
        {
            MemoryStream bais = new MemoryStream();



            try
            {
                Stream inp = new MemoryStream(archivo);
                System.IO.Stream inPfx = new MemoryStream(pkcs12);


                Pkcs12Store pk12 = null;
                string alias = null;
                pk12 = new Pkcs12StoreBuilder().Build();
                pk12.Load(inPfx, password.ToCharArray());
                foreach (string aliasTmp in pk12.Aliases)
                {
                    if (pk12.IsKeyEntry(aliasTmp) && pk12.GetKey(aliasTmp).Key.IsPrivate)
                    {
                        alias = aliasTmp;
                        break;
                    }
                }

                inPfx.Flush();
                inPfx.Close();
                if (pk12 != null && alias != null)
                {
                    ICipherParameters privateKey = pk12.GetKey(alias).Key;
                    X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
                    X509Certificate[] chain = new X509Certificate[ce.Length];
                    for (int k = 0; k < ce.Length; ++k)
                        chain[k] = ce[k].Certificate;

                    PdfReader reader = new PdfReader(inp);
                    // The final true opens the stamper in append mode, so the signature is added
                    // as an incremental update and earlier revisions stay intact.
                    PdfStamper stp = PdfStamper.CreateSignature(reader, bais, '\0', null, true);
                    PdfSignatureAppearance sap = stp.SignatureAppearance;
                    // No private key is given here, because the signature bytes are built by hand
                    // further down and written into the reserved space at Close.
                    sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);

                    sap.SignDate = horaFirma;
                    PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                    // When esMultiple is set, the reason and location are fixed strings. Otherwise
                    // they keep whatever the appearance already holds before they are copied into
                    // dic.
                    if (esMultiple)
                    {
                        sap.Reason = "E - register";
                        sap.Location = @"http://signing.example/registro/";
                    }
                    dic.Reason = sap.Reason;
                    dic.Location = sap.Location;
                    dic.Contact = sap.Contact;
                    dic.Date = new PdfDate(sap.SignDate);
                    sap.CryptoDictionary = dic;

                    // The estimate is in bytes, and the PDF stores it as hex with two characters
                    // per byte plus the two string delimiters. For example, 15000 bytes reserves
                    // 15000 * 2 + 2 = 30002 characters.
                    int contentEstimated = 15000;
                    var exc = new System.util.NullValueDictionary<PdfName, int>();
                    exc.Add(PdfName.Contents, contentEstimated * 2 + 2);
                    // PreClose writes the document with a placeholder for Contents. RangeStream
                    // then yields every byte except that placeholder, and those are the bytes the
                    // signature must cover.
                    sap.PreClose(exc);

                    IDigest messageDigest = Org.BouncyCastle.Security.DigestUtilities.GetDigest("SHA256");

                    Stream s = sap.RangeStream;
                    int read = 0;
                    byte[] buff = new byte[8192];
                    MemoryStream memoryStream = new MemoryStream();
                    while ((read = s.Read(buff, 0, buff.Length)) > 0)
                    {
                        messageDigest.BlockUpdate(buff, 0, read);
                        memoryStream.Write(buff, 0, read);
                    }


                    byte[] hash = new byte[messageDigest.GetDigestSize()];
                    messageDigest.DoFinal(hash, 0);
                    // The time inside the signed attributes is the local clock at this point,
                    // separate from horaFirma, which went into the signature dictionary.
                    DateTime timeStamp = DateTime.Now;



                    ITsaClient tsc = new TsaClientBouncyCastle(urlTsa);
                    // An OCSP response is fetched only when the chain has an issuer, the caller
                    // passed none, and a URL is given. Otherwise respOcspSign stays as it was,
                    // possibly null.
                    if (chain.Length >= 2)
                    {
                        if (respOcspSign == null)
                        {
                            if (!string.IsNullOrEmpty(urlOcsp))
                            {

                                OcspClientBouncyCastle ocs = new OcspClientBouncyCastle(chain[0], chain[1], urlOcsp);
                                respOcspSign = ocs.GetEncoded();
                            }
                        }
                    }

                    PdfPkcs7 sgn = new PdfPkcs7(privateKey, chain, null, "SHA256", false);


                    // The signed attributes (hash, time, OCSP) are fed to the signer, so the RSA
                    // signature covers them rather than the raw hash.
                    byte[] authenticatedAttributeBytes = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, timeStamp, respOcspSign);
                    sgn.Update(authenticatedAttributeBytes, 0, authenticatedAttributeBytes.Length);

                    // tsc is passed in here, so the encoded PKCS#7 can carry a timestamp from
                    // urlTsa. A TSA failure throws, which leads to the fallback.
                    byte[] encodedSig = sgn.GetEncodedPkcs7(hash, timeStamp, tsc, respOcspSign);


                    // An oversized signature throws, so the catch below retries through the
                    // invisible path.
                    if (contentEstimated + 2 < encodedSig.Length)
                        throw new Exception("Not enough space");

                    // The signature is zero-padded to the exact reserved length, because Close
                    // expects Contents to fill the placeholder.
                    byte[] paddedSig = new byte[contentEstimated];
                    Array.Copy(encodedSig, 0, paddedSig, 0, encodedSig.Length);

                    PdfDictionary dic2 = new PdfDictionary();

                    dic2.Put(PdfName.Contents,
                        new PdfString(paddedSig).SetHexWriting(true));



                    sap.Close(dic2);
                }
                else
                    throw new Exception("El archivo PKCS#12 no contiene una llave privada");


                // Set only once the document was signed; a store with no private key throws above.
                MethodUsed = string.Format("El documento se firmó con servidor TimeStamp {0}", urlTsa);
            }
            catch
            {
                // Any failure, including a missing private key, a network error or an oversized
                // signature, ends here. horaFirma becomes the fallback's signing date and
                // horaFirmas its reason text.
                return FirmarPdfInvisible(archivo, pkcs12, certificado, password, horaFirmas, horaFirma, ref MethodUsed, esMultiple);
            }

            return bais;
        }

        /// <summary>
        /// Signs without a timestamp or OCSP. The chain in the PDF is only the certificate parsed
        /// from certificado, and the signing key comes from the PKCS#12 bytes opened with password.
        /// Exceptions here are not caught and reach the caller.
        /// </summary>
        public MemoryStream FirmarPdfInvisible(byte[] archivo, byte[] pkcs12, byte[] certificado, string password, string horaFirmas, DateTime horaOcsp, ref string MethodUsed, bool esMultiple)
        {
            X509Certificate[] chain = new X509Certificate[] { new X509CertificateParser().ReadCertificate(certificado) };
            MemoryStream temp = new MemoryStream();
            PdfStamper stamp = PdfStamper.CreateSignature(new PdfReader(archivo), temp, '\0', null, true);
            // This keeps temp open after sap.Close, so the returned stream can still be read.
            stamp.Writer.CloseStream = false;
            PdfSignatureAppearance sap = stamp.SignatureAppearance;
            sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);
            // custom content:
            sap.Acro6Layers = true;
            sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;
            // With horaFirmas "X", the reason becomes "E - register, X". The location either gets
            // the fixed address or has it prefixed with a comma separator.
            if (esMultiple)
            {
                horaFirmas = "E - register, " + horaFirmas;
                if (string.IsNullOrEmpty(sap.Location))
                    sap.Location = @"http://signing.example/registro/"; else
                    sap.Location = @"http://signing.example/registro/ , " + sap.Location;
            }
            sap.Reason = horaFirmas;
            sap.SignDate = horaOcsp;
            PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
            dic.Date = new PdfDate(sap.SignDate);
            if (sap.Reason != null)
                dic.Reason = sap.Reason;
            if (sap.Location != null)
                dic.Location = sap.Location;
            sap.CryptoDictionary = dic;

            // This gives a smaller reservation than the TSA path, 4000 * 2 + 2 = 8002 hex
            // characters, because this signature carries no timestamp token.
            int contentEstimated = 4000;
            var exc = new System.util.NullValueDictionary<PdfName, int>();
            exc[PdfName.Contents] = contentEstimated * 2 + 2;
            sap.PreClose(exc);

            Stream s = sap.RangeStream;
            MemoryStream ms = new MemoryStream();
            byte[] buff = new byte[8192];
            int read;

            while ((read = s.Read(buff, 0, buff.Length)) > 0)
                ms.Write(buff, 0, read);
            // The same PKCS#12 bytes are opened again, this time as a .NET certificate with its
            // key, for SignedCms.
            X509Certificate2 cert = new X509Certificate2(pkcs12, password);
            byte[] pk = SignMsg(ms.ToArray(), cert, true);
            byte[] outc = new byte[contentEstimated];
            PdfDictionary dic2 = new PdfDictionary();
            // A CMS blob longer than 4000 bytes makes Array.Copy throw. Shorter blobs are
            // zero-padded to the reserved length.
            Array.Copy(pk, 0, outc, 0, pk.Length);
            dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
            sap.Close(dic2);
            MethodUsed = "El documento se firmó sin TimeStamp";
            return temp;
        }

        /// <summary>
        /// Builds a CMS SignedData over msg and returns its encoded bytes. With detached set to
        /// true, msg itself is left out and only its signature is stored, which is what the PDF's
        /// detached subfilter expects.
        /// </summary>
        private static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // Only the signer's own certificate is embedded, not its issuers.
            cmsSigner.IncludeOption = System.Security.Cryptography.X509Certificates.X509IncludeOption.EndCertOnly;
            // The digest is chosen by OID rather than left at the CmsSigner default.
            cmsSigner.DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1");

            // Passing false for silent lets the platform show a prompt if the key requires one,
            // instead of failing.
            signedCms.ComputeSignature(cmsSigner, false);

            return signedCms.Encode();
        }


        /// <summary>
        /// Follows the same steps as FirmarPdfByTsa. The difference is that, when esMultiple is
        /// set, the reason and location come from razon and ubicacion. The fallback is
        /// FirmarMultiplePdfInvisible with those same values.
        /// </summary>
        public virtual MemoryStream FirmarMultiplePdfByTsa(string urlOcsp, string urlTsa, byte[] archivo, byte[] pkcs12, byte[] certificado, string password, string horaFirmas, DateTime horaFirma, ref byte[] respOcspSign, ref string MethodUsed, bool esMultiple , DateTime tsaTime , string razon, string ubicacion )
        {
            MemoryStream bais = new MemoryStream();



            try
            {
                Stream inp = new MemoryStream(archivo);
                System.IO.Stream inPfx = new MemoryStream(pkcs12);


                Pkcs12Store pk12 = null;
                string alias = null;
                pk12 = new Pkcs12StoreBuilder().Build();
                pk12.Load(inPfx, password.ToCharArray());
                foreach (string aliasTmp in pk12.Aliases)
                {
                    if (pk12.IsKeyEntry(aliasTmp) && pk12.GetKey(aliasTmp).Key.IsPrivate)
                    {
                        alias = aliasTmp;
                        break;
                    }
                }

                inPfx.Flush();
                inPfx.Close();
                if (pk12 != null && alias != null)
                {
                    ICipherParameters privateKey = pk12.GetKey(alias).Key;
                    X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
                    X509Certificate[] chain = new X509Certificate[ce.Length];
                    for (int k = 0; k < ce.Length; ++k)
                        chain[k] = ce[k].Certificate;

                    PdfReader reader = new PdfReader(inp);
                    PdfStamper stp = PdfStamper.CreateSignature(reader, bais, '\0', null, true);
                    PdfSignatureAppearance sap = stp.SignatureAppearance;
                    sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);
                   
                    sap.SignDate = horaFirma;
                    PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                    // When esMultiple is false, razon and ubicacion are ignored on this path,
                    // although the fallback still uses them.
                    if (esMultiple)
                    {
                        sap.Reason = razon;
                        sap.Location = ubicacion;
                    }
                    dic.Reason = sap.Reason;
                    dic.Location = sap.Location;
                    dic.Contact = sap.Contact;
                    dic.Date = new PdfDate(sap.SignDate);
                    sap.CryptoDictionary = dic;

                    int contentEstimated = 15000;
                    var exc = new System.util.NullValueDictionary<PdfName, int>();
                    exc.Add(PdfName.Contents, contentEstimated * 2 + 2);
                    sap.PreClose(exc);

                    IDigest messageDigest = Org.BouncyCastle.Security.DigestUtilities.GetDigest("SHA256");

                    Stream s = sap.RangeStream;
                    int read = 0;
                    byte[] buff = new byte[8192];
                    MemoryStream memoryStream = new MemoryStream();
                    while ((read = s.Read(buff, 0, buff.Length)) > 0)
                    {
                        messageDigest.BlockUpdate(buff, 0, read);
                        memoryStream.Write(buff, 0, read);
                    }


                    byte[] hash = new byte[messageDigest.GetDigestSize()];
                    messageDigest.DoFinal(hash, 0);
                    DateTime timeStamp = DateTime.Now;



                    ITsaClient tsc = new TsaClientBouncyCastle(urlTsa);
                    if (chain.Length >= 2)
                    {
                        if (respOcspSign == null)
                        {
                            if (!string.IsNullOrEmpty(urlOcsp))
                            {

                                OcspClientBouncyCastle ocs = new OcspClientBouncyCastle(chain[0], chain[1], urlOcsp);
                                respOcspSign = ocs.GetEncoded();
                            }
                        }
                    }

                    PdfPkcs7 sgn = new PdfPkcs7(privateKey, chain, null, "SHA256", false);


                    byte[] authenticatedAttributeBytes = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, timeStamp, respOcspSign);
                    sgn.Update(authenticatedAttributeBytes, 0, authenticatedAttributeBytes.Length);

                    byte[] encodedSig = sgn.GetEncodedPkcs7(hash, timeStamp, tsc, respOcspSign);


                    if (contentEstimated + 2 < encodedSig.Length)
                        throw new Exception("Not enough space");

                    byte[] paddedSig = new byte[contentEstimated];
                    Array.Copy(encodedSig, 0, paddedSig, 0, encodedSig.Length);

                    PdfDictionary dic2 = new PdfDictionary();

                    dic2.Put(PdfName.Contents,
                        new PdfString(paddedSig).SetHexWriting(true));



                    sap.Close(dic2);
                }
                else
                    throw new Exception("El archivo PKCS#12 no contiene una llave privada");


                MethodUsed = string.Format("El documento se firmó con servidor TimeStamp {0}", urlTsa);
            }
            catch
            {
                // On failure the result comes from the invisible variant, and MethodUsed then
                // reports signing without a timestamp.
                return FirmarMultiplePdfInvisible(archivo, pkcs12, certificado, password, horaFirmas, horaFirma, ref MethodUsed, esMultiple ,razon,ubicacion);
            }

            return bais;
        }

        /// <summary>
        /// Works like FirmarPdfInvisible, but reason and location come from the parameters and the
        /// signing date is the current local time rather than horaOcsp.
        /// </summary>
        public MemoryStream FirmarMultiplePdfInvisible(byte[] archivo, byte[] pkcs12, byte[] certificado, string password, string horaFirmas, DateTime horaOcsp, ref string MethodUsed, bool esMultiple ,  string razon, string ubicacion)
        {
            X509Certificate[] chain = new X509Certificate[] { new X509CertificateParser().ReadCertificate(certificado) };
            MemoryStream temp = new MemoryStream();
            PdfStamper stamp = PdfStamper.CreateSignature(new PdfReader(archivo), temp, '\0', null, true);
            stamp.Writer.CloseStream = false;
            PdfSignatureAppearance sap = stamp.SignatureAppearance;
            sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);
            // custom content:
            sap.Acro6Layers = true;
            sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;
            // ubicacion is concatenated in front of any existing location with no separator. For
            // example, "A" and "B" give "AB".
            if (esMultiple)
            {
                if (string.IsNullOrEmpty(sap.Location))
                    sap.Location = ubicacion; else
                    sap.Location = ubicacion + sap.Location;
            }
            // The reason is set from razon whether or not esMultiple is set.
            sap.Reason = razon;
            sap.SignDate = DateTime.Now;
            PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
            dic.Date = new PdfDate(sap.SignDate);
            if (sap.Reason != null)
                dic.Reason = sap.Reason;
            if (sap.Location != null)
                dic.Location = sap.Location;
            sap.CryptoDictionary = dic;

            int contentEstimated = 4000;
            var exc = new System.util.NullValueDictionary<PdfName, int>();
            exc[PdfName.Contents] = contentEstimated * 2 + 2;
            sap.PreClose(exc);

            Stream s = sap.RangeStream;
            MemoryStream ms = new MemoryStream();
            byte[] buff = new byte[8192];
            int read;

            while ((read = s.Read(buff, 0, buff.Length)) > 0)
                ms.Write(buff, 0, read);
            X509Certificate2 cert = new X509Certificate2(pkcs12, password);
            byte[] pk = SignMsg(ms.ToArray(), cert, true);
            byte[] outc = new byte[contentEstimated];
            PdfDictionary dic2 = new PdfDictionary();
            Array.Copy(pk, 0, outc, 0, pk.Length);
            dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
            sap.Close(dic2);
            MethodUsed = "El documento se firmó sin TimeStamp";
            return temp;
        }
    }
}
