using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CryptoUtils;
using Firmas;
using Xunit;

namespace Security.Tests
{
    public class DigitalSignatureTests
    {
        private const string Documento = "/word/document.xml";
        /// <summary>
        /// VerificaDocx looks for the signature only at this part. GetPart throws if WordSign
        /// stores it elsewhere.
        /// </summary>
        private static readonly Uri UriFirma = new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative);

        /// <summary>Firma como WordSign un .docx mínimo con la e.firma válida del servidor simulado.</summary>
        private static string DocxFirmado()
        {
            string ruta = Datos.Docx(Path.Combine(Datos.CarpetaTemporal(), "a.docx"));
            byte[] pfx = new Pkcs12Pfx().Generar(Datos.Key("valida"), Datos.Cer("valida"), Datos.Clave("valida"), Datos.Ca(), null, 2);
            new WordSign().Firmar(pfx, ruta, Datos.Clave("valida"), "SHA-256WITHRSA", "2026-12-14T10:00:00Z", DateTime.Now, DateTime.Now);
            return ruta;
        }

        [Fact]
        public void FirmarDocxDejaUnaFirmaOpcValida()
        {
            var coincide = VerificaDocx(DocxFirmado());

            // The manifest must cover exactly the root relationships part and the main document,
            // in ordinal order.
            Assert.Equal(new[] { "/_rels/.rels", Documento }, coincide.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.DoesNotContain(false, coincide.Values);
        }

        [Fact]
        public void UnaParteCambiadaDespuesDeFirmarNoCoincideConElManifiesto()
        {
            string ruta = DocxFirmado();
            // The part is replaced after signing. The signature XML is untouched, so
            // CheckSignature still passes, and only the manifest digest can show the change.
            using (var paquete = Package.Open(ruta, FileMode.Open, FileAccess.ReadWrite))
            using (var escritor = new StreamWriter(paquete.GetPart(new Uri(Documento, UriKind.Relative)).GetStream(FileMode.Create)))
                escritor.Write("<document/>");

            var coincide = VerificaDocx(ruta);
            Assert.False(coincide[Documento]);
            Assert.True(coincide["/_rels/.rels"]);
        }

        /// <summary>
        /// Verifica la firma XML del paquete con la llave de su KeyInfo y devuelve, por parte del manifiesto, si su
        /// SHA-256 coincide (relaciones: salida canónica del RelationshipTransform).
        /// </summary>
        internal static Dictionary<string, bool> VerificaDocx(string ruta)
        {
            using (var paquete = Package.Open(ruta, FileMode.Open, FileAccess.Read))
            {
                // Whitespace takes part in canonicalization. Dropping it would break the signature
                // value.
                var firma = new XmlDocument { PreserveWhitespace = true };
                firma.Load(paquete.GetPart(UriFirma).GetStream());
                var signedXml = new SignedXml(firma);
                signedXml.LoadXml(firma.DocumentElement);
                // With no key argument, the key in the signature's own KeyInfo is used. This only
                // proves internal consistency, not that the signer is trusted.
                Assert.True(signedXml.CheckSignature());

                var resultado = new Dictionary<string, bool>();
                // CheckSignature does not validate the digests of Manifest references, hence this
                // manual loop.
                foreach (var referencia in firma.GetElementsByTagName("Manifest", SignedXml.XmlDsigNamespaceUrl)[0].ChildNodes.OfType<XmlElement>())
                {
                    // Relationship parts are referenced with a "?ContentType=..." query, which is
                    // not part of the part name.
                    string uri = referencia.GetAttribute("URI").Split('?')[0];
                    var ids = referencia.GetElementsByTagName("RelationshipReference", "*").Cast<XmlElement>().Select(e => e.GetAttribute("SourceId")).ToList();
                    var flujo = paquete.GetPart(new Uri(uri, UriKind.Relative)).GetStream();
                    // Plain parts are hashed as raw bytes. For relationships, only the listed Ids
                    // are kept, sorted ordinally, with TargetMode defaulting to "Internal". They
                    // are written with attributes Id, Target, TargetMode, Type and an explicit end
                    // tag, and that exact text is hashed.
                    byte[] datos = ids.Count == 0 ? new BinaryReader(flujo).ReadBytes((int)flujo.Length) : Encoding.UTF8.GetBytes(
                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(XDocument.Load(flujo).Root.Elements()
                            .Where(r => ids.Contains((string)r.Attribute("Id"))).OrderBy(r => (string)r.Attribute("Id"), StringComparer.Ordinal)
                            .Select(r => $"<Relationship {r.Attribute("Id")} {r.Attribute("Target")} TargetMode=\"{(string)r.Attribute("TargetMode") ?? "Internal"}\" {r.Attribute("Type")}></Relationship>"))
                        + "</Relationships>");
                    string digesto = referencia.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText;
                    // The digest is compared as Base64 text, so the encoding must match character
                    // for character.
                    resultado[uri] = Convert.ToBase64String(SHA256.Create().ComputeHash(datos)) == digesto;
                }
                return resultado;
            }
        }
    }
}
