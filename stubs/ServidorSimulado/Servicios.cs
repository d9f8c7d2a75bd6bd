// Servidor simulado (stand-in de los servidores que el programa nombra): las respuestas, por ruta y
// sin importar el host. Sitio de certificados (.../lista.txt, .../<nombre>.cer, .../Root/<nombre>.cer,
// .../TSAServers.xml), OCSP (GET .../ocsp y POST application/ocsp-request), TSA (POST
// application/timestamp-query a cualquier otra ruta). CONNECT (https) se rechaza; lo demas es 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace ServidorSimulado
{
    public class Servicios
    {
        /// <summary>La URL que la lista TSAServers.xml anuncia; cualquier POST de estampado la atiende.</summary>
        public const string UrlTsa = "http://tsa.simulado.local/tsa";
        readonly Pki pki;

        public Servicios(Pki pki) { this.pki = pki; }

        public Respuesta Atender(Peticion p)
        {
            if (p.Metodo == "CONNECT")
                return new Respuesta(403, "https no esta disponible en el servidor simulado");
            string ruta = Uri.UnescapeDataString(Uri.IsWellFormedUriString(p.Ruta, UriKind.Absolute) ? new Uri(p.Ruta).AbsolutePath : p.Ruta.Split('?')[0]);
            string archivo = ruta.Substring(ruta.LastIndexOf('/') + 1);
            string tipo = p.Encabezado("Content-Type").ToLowerInvariant();
            if (p.Metodo == "POST" && tipo.Contains("application/ocsp-request"))
                return new Respuesta(200, "application/ocsp-response", Ocsp(p.Cuerpo));
            if (p.Metodo == "POST" && tipo.Contains("application/timestamp-query"))
                return new Respuesta(200, "application/timestamp-reply", Tsa(p.Cuerpo));
            if (p.Metodo != "GET" && p.Metodo != "HEAD")
                return new Respuesta(404, "No encontrado");
            if (archivo.Equals("ocsp", StringComparison.OrdinalIgnoreCase))
                return new Respuesta(200, "OCSP simulado");
            if (archivo.Equals("lista.txt", StringComparison.OrdinalIgnoreCase))
                return new Respuesta(200, string.Join("\n", Directory.GetFiles(pki.Sitio, "*.cer").Select(Path.GetFileName)
                    .Concat(Directory.GetFiles(pki.Raiz, "*.cer").Select(f => "Root\\" + Path.GetFileName(f))).OrderBy(f => f, StringComparer.Ordinal)));
            if (archivo.Equals("TSAServers.xml", StringComparison.OrdinalIgnoreCase))
                return new Respuesta(200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(ListaTsa()));
            if (archivo.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
            {
                bool esRaiz = ruta.ToLowerInvariant().EndsWith("/root/" + archivo.ToLowerInvariant());
                string cer = Path.Combine(esRaiz ? pki.Raiz : pki.Sitio, archivo);
                if (File.Exists(cer)) return new Respuesta(200, "application/pkix-cert", File.ReadAllBytes(cer));
            }
            return new Respuesta(404, "No encontrado");
        }

        /// <summary>La lista de servidores TSA tal como la escribe CTsa.ToXml (XmlSerializer de List&lt;CTsa&gt;, espacio de nombres " ").</summary>
        static string ListaTsa()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<ArrayOfCTsa xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\" \">\n"
                + "  <CTsa>\n    <mUrl>" + UrlTsa + "</mUrl>\n    <mId>1</mId>\n    <mNombre>TSA Simulada</mNombre>\n  </CTsa>\n</ArrayOfCTsa>";
        }

        /// <summary>Respuesta OCSP firmada por la AC emisora: buena, revocada (revocados.txt) o desconocida (emisor ajeno).</summary>
        byte[] Ocsp(byte[] cuerpo)
        {
            OcspReq solicitud;
            try { solicitud = new OcspReq(cuerpo); }
            catch (Exception) { return new OCSPRespGenerator().Generate(OcspRespStatus.MalformedRequest, null).GetEncoded(); }
            Req[] lista = solicitud.GetRequestList();
            var firmante = lista.Select(r => pki.Autoridades.FirstOrDefault(a => r.GetCertID().MatchesIssuer(a.Key)))
                .FirstOrDefault(a => a.Key != null);
            if (firmante.Key == null) firmante = pki.Autoridades.First(a => a.Key.SubjectDN.ToString().Contains("Responsable: " + Pki.Responsable));
            var gen = new BasicOcspRespGenerator(firmante.Key.GetPublicKey());
            DateTime ahora = DateTime.UtcNow;
            foreach (Req r in lista)
            {
                CertificateID id = r.GetCertID();
                CertificateStatus estado = !pki.Autoridades.Any(a => id.MatchesIssuer(a.Key)) ? new UnknownStatus()
                    : pki.Revocado(id.SerialNumber) ? new RevokedStatus(ahora.AddDays(-30), CrlReason.KeyCompromise) : CertificateStatus.Good;
                gen.AddResponse(id, estado, ahora, ahora.AddDays(1), null);
            }
            X509Extension nonce = solicitud.RequestExtensions == null ? null : solicitud.RequestExtensions.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
                gen.SetResponseExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension> { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
            BasicOcspResp basica = gen.Generate("SHA256WithRSA", firmante.Value, new[] { firmante.Key }, ahora);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basica).GetEncoded();
        }

        /// <summary>Respuesta RFC 3161 firmada por la TSA, con su certificado y el nonce de la solicitud.</summary>
        byte[] Tsa(byte[] cuerpo)
        {
            // A malformed request makes this constructor throw, so Atender fails instead of
            // returning an RFC 3161 reply with a rejection status, as a real TSA would.
            var solicitud = new TimeStampRequest(cuerpo);
            var token = new TimeStampTokenGenerator(pki.LlaveTsa, pki.CerTsa, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            token.SetCertificates(CollectionUtilities.CreateStore(new[] { pki.CerTsa }));
            var gen = new TimeStampResponseGenerator(token, TspAlgorithms.Allowed);
            var serie = BigInteger.ValueOf(DateTime.UtcNow.Ticks);
            return gen.Generate(solicitud, serie, DateTime.UtcNow).GetEncoded();
        }
    }
}
