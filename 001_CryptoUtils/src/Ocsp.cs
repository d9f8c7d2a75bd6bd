/*
 * Checks a certificate's revocation status with an OCSP responder using BouncyCastle. Validar
 * builds a SHA-1 request with a time-based nonce and posts it through WebResponsePostOcsp, which
 * also records the server's Date header and the local time. It reads the reply with LeerStream and
 * saves the raw bytes to disk. The reply is accepted only if it is signed by the issuer, or by a
 * responder certificate that ValidacionRuta shows the issuer signed, and the result is then mapped
 * to a status word.
 */
namespace CryptoUtils
{
    #region using

    using System;
    using System.Collections;
    using System.Linq;
    using System.IO;
    using System.Net;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Ocsp;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Ocsp;
    using Org.BouncyCastle.Utilities;
    using Org.BouncyCastle.X509;

    #endregion using

    public class Ocsp
    {
        public string Status;

        /// <summary>
        /// Returns true only when the signature of cert verifies under the public key of rootCert.
        /// A parse error or a failed verification both yield false, and the method never throws.
        /// </summary>
        public bool ValidacionRuta(byte[] cert, byte[] rootCert)
        {
            bool ok = true;
            try
            {
                var certificado = new X509CertificateParser().ReadCertificate(cert);
                var rootCertificado = new X509CertificateParser().ReadCertificate(rootCert);
                certificado.Verify(rootCertificado.GetPublicKey());
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        private static OcspReq GenerateOCSPRequest(X509Certificate issuerCert, BigInteger serialNumber)
        {
            //Generate OCSP request
            var id = new CertificateID(CertificateID.HashSha1, issuerCert, serialNumber);

            var gen = new OcspReqGenerator();

            gen.AddRequest(id);

            // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds since year
            // 1. The extension holds that number's big-endian two's-complement bytes, and two
            // requests made in the same millisecond get the same nonce.
            BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks/10000);
            var oids = new ArrayList();
            var values = new ArrayList();
            oids.Add(OcspObjectIdentifiers.PkixOcspNonce);
            values.Add(new X509Extension(false, new DerOctetString(nonce.ToByteArray())));
            // The extension list pairs oids and values by position, so each OID must sit at the
            // same index as its extension.
            gen.SetRequestExtensions(new X509Extensions(oids.Cast<DerObjectIdentifier>().ToList(), values.Cast<X509Extension>().ToList()));

            return gen.Generate();
        }

        /// <summary>
        /// Splitting the issuer DN on '=' yields pieces such as "Foo,O", each pairing one value
        /// with the next attribute name. The last piece whose trimmed text starts with
        /// "Responsable:" wins and is returned with "Responsable: " removed. If no piece matches,
        /// an empty string is returned. Parse errors are not caught.
        /// </summary>
        public static string GetResponsable(byte[] certificado)
        {
            string ret = string.Empty;
            var parser = new X509CertificateParser();
            var cert = parser.ReadCertificate(certificado);
            foreach (string x in cert.IssuerDN.ToString().Split('='))
                if (x.Trim().StartsWith("Responsable:"))
                    ret = x;
            if (!string.IsNullOrEmpty(ret))
            {
                return ret.Replace("Responsable: ", "");
            }
            else return string.Empty;
        }

        /// <summary>
        /// Validar OCSP
        /// </summary>
        /// <param name="url">URL de acceso</param>
        /// <param name="certificadoValidar">Certificado a validar</param>
        /// <param name="pathOut">Path de salida</param>
        /// <param name="algoritmo">Algoritmo</param>
        public string Validar(string url, byte[] certificadoValidar, string pathOut, ref string algoritmo, 
            int consecutivoRes, byte[] certificadoResponsable, ref DateTime horaOcsp, ref DateTime horaSistema)
        {
            try
            {
                var parser = new X509CertificateParser();
                var cert = parser.ReadCertificate(certificadoValidar);
                algoritmo = cert.SigAlgName;

                var certResponsable = parser.ReadCertificate(certificadoResponsable);
                // The CertificateID hashes the name and key of certificadoResponsable. That
                // argument must therefore be the issuer of certificadoValidar for the responder to
                // recognise the serial number.
                var id = new CertificateID(CertificateID.HashSha1, certResponsable, cert.SerialNumber);
                var gen = new OcspReqGenerator();
                gen.AddRequest(id);
                BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks / 10000);
                ArrayList oids = new ArrayList { OcspObjectIdentifiers.PkixOcspNonce };
                ArrayList values = new ArrayList();
                values.Add(new X509Extension(false, new DerOctetString(nonce.ToByteArray())));
                gen.SetRequestExtensions(new X509Extensions(oids.Cast<DerObjectIdentifier>().ToList(), values.Cast<X509Extension>().ToList()));
                byte[] ocsp = gen.Generate().GetEncoded();

                Stream stream = WebResponsePostOcsp(url, ocsp, ref horaOcsp, ref horaSistema);
                byte[] ocspResponseData = LeerStream(stream);
                stream.Close();
                // pathOut is concatenated as is, so it needs a trailing separator. consecutivoRes
                // 3 gives "Ocsp3.res", zero or less gives "Ocsp.res", and an existing file is
                // overwritten. The reply is saved before any status check.
                using (FileStream fs = new FileStream(pathOut + "Ocsp" + (consecutivoRes > 0 ? consecutivoRes.ToString() : "") + ".res", FileMode.Create))
                {
                    fs.Write(ocspResponseData, 0, ocspResponseData.Length);
                    fs.Dispose();
                }
                var ocspResponse = new OcspResp(ocspResponseData);
                
                string estado = null;

                if (OCSPRespGenerator.Successful == ocspResponse.Status)
                {
                    // Vale la respuesta firmada por la AC emisora o por un responder que ella emitio para OCSP, con
                    // el nonce pedido si lo devuelve; su estado del certificado decide Successful, Revoked o Unknown.
                    var basica = (BasicOcspResp)ocspResponse.GetResponseObject();
                    bool firmada = basica.Verify(certResponsable.GetPublicKey())
                        || basica.GetCerts().Any(c => ValidacionRuta(c.GetEncoded(), certificadoResponsable) && basica.Verify(c.GetPublicKey())
                            && c.GetExtendedKeyUsage() != null && c.GetExtendedKeyUsage().Any(u => u.Id == KeyPurposeID.id_kp_OCSPSigning.Id));
                    Asn1OctetString nonceRespuesta = basica.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
                    // This exception, like any other raised in the try block, reaches the caller
                    // through the catch below.
                    if (!firmada || (nonceRespuesta != null && !Arrays.AreEqual(nonceRespuesta.GetOctets(), nonce.ToByteArray())))
                        throw new OcspException("La respuesta OCSP no es valida");
                    // Only an entry whose serial number and issuer both match counts. When none
                    // matches, the status is "Unknown".
                    SingleResp respuesta = basica.Responses.FirstOrDefault(r => r.GetCertID().SerialNumber.Equals(cert.SerialNumber) && r.GetCertID().MatchesIssuer(certResponsable));
                    if (respuesta != null && respuesta.GetCertStatus() == CertificateStatus.Good)
                        estado = "Successful";
                    else
                        estado = respuesta != null && respuesta.GetCertStatus() is RevokedStatus ? "Revoked" : "Unknown";
                }
                else if (OCSPRespGenerator.InternalError == ocspResponse.Status)
                    estado = "InternalError";
                else if (OCSPRespGenerator.MalformedRequest == ocspResponse.Status)
                    estado = "MalformedRequest";
                else if (OCSPRespGenerator.SigRequired == ocspResponse.Status)
                    estado = "SignatureRequired";
                else if (OCSPRespGenerator.TryLater == ocspResponse.Status)
                    estado = "TryLater";
                else if (OCSPRespGenerator.Unauthorized == ocspResponse.Status)
                    estado = "Unauthorized";

                return estado;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies the stream in 16 KB chunks until Read returns 0. An empty stream yields an empty
        /// array, and the input is left open for the caller to close.
        /// </summary>
        private static byte[] LeerStream(System.IO.Stream input)
        {
            var buffer = new byte[16*1024];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// ContentLength is set before the body is written. GetResponse throws a WebException for
        /// HTTP error statuses. horaSistema is taken just after the reply arrives. horaOCsp parses
        /// the Date header with the current culture, so the reply must carry that header. The
        /// returned stream is the response body, which Validar closes.
        /// </summary>
        private Stream WebResponsePostOcsp(string urlOcsp, byte[] ocsp, ref DateTime horaOCsp, ref DateTime horaSistema)
        {
            WebRequest req = WebRequest.Create(urlOcsp);
            WebResponse resp = null;
            req.Method = "POST";
            req.ContentType = "application/ocsp-request";
            req.ContentLength = ocsp.Length;
            Stream stream = req.GetRequestStream();
            stream.Write(ocsp, 0, ocsp.Length);
            stream.Close();
            resp = req.GetResponse();
            horaSistema = DateTime.Now;
            horaOCsp = DateTime.Parse(resp.Headers["Date"].ToString());
            var sr = new StreamReader(resp.GetResponseStream());
            return sr.BaseStream;
        }
    }
}
