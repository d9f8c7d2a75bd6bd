using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class DigitalSignatureTests : IDisposable
    {
        private const string Documento = "/word/document.xml";
        private static readonly Uri UriFirma = new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative);
        private readonly string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");

        public void Dispose() => File.Delete(ruta);

        [Fact]
        public void FirmarDocxDejaUnaFirmaOpcValida()
        {
            var certificado = DocxFirmado();
            using (var paquete = Package.Open(ruta, FileMode.Open, FileAccess.Read))
            {
                Assert.True(paquete.PartExists(UriFirma));
                var firma = LeeFirma(paquete);
                var signedXml = new SignedXml(firma);
                signedXml.LoadXml(firma.DocumentElement);
                Assert.True(signedXml.CheckSignature(certificado, true));

                var coincide = Manifiesto(paquete, firma);
                Assert.Equal(new[] { "/_rels/.rels", Documento }, coincide.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.DoesNotContain(false, coincide.Values);
            }
        }

        [Fact]
        public void UnaParteCambiadaDespuesDeFirmarNoCoincideConElManifiesto()
        {
            DocxFirmado();
            using (var paquete = Package.Open(ruta, FileMode.Open, FileAccess.ReadWrite))
                EscribeDocumento(paquete.GetPart(new Uri(Documento, UriKind.Relative)), "cambiado");

            using (var paquete = Package.Open(ruta, FileMode.Open, FileAccess.Read))
            {
                var coincide = Manifiesto(paquete, LeeFirma(paquete));
                Assert.False(coincide[Documento]);
                Assert.True(coincide["/_rels/.rels"]);
            }
        }

        /// <summary>Firma como el programa un .docx mínimo en ruta con un certificado RSA desechable.</summary>
        private X509Certificate2 DocxFirmado()
        {
            using (var paquete = Package.Open(ruta, FileMode.Create))
            {
                var parte = paquete.CreatePart(new Uri(Documento, UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                EscribeDocumento(parte, "Hola");
                paquete.CreateRelationship(parte.Uri, TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "rId1");
            }

            var generador = new RsaKeyPairGenerator();
            generador.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            var llaves = generador.GenerateKeyPair();
            var cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(BigInteger.One);
            var nombre = new X509Name("CN=Prueba");
            cg.SetIssuerDN(nombre);
            cg.SetSubjectDN(nombre);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddDays(1));
            cg.SetPublicKey(llaves.Public);
            var cert = cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", llaves.Private));
            var almacen = new Pkcs12StoreBuilder().Build();
            almacen.SetKeyEntry("firma", new AsymmetricKeyEntry(llaves.Private), new[] { new X509CertificateEntry(cert) });
            var pfx = new MemoryStream();
            almacen.Save(pfx, "clave".ToCharArray(), new SecureRandom());

            new Firmas.WordSign().Firmar(pfx.ToArray(), ruta, "clave", "SHA-256WITHRSA", "2026-12-14T10:00:00Z", DateTime.Now, DateTime.Now);
            return new X509Certificate2(pfx.ToArray(), "clave", X509KeyStorageFlags.Exportable);
        }

        private static void EscribeDocumento(PackagePart parte, string texto)
        {
            using (var escritor = new StreamWriter(parte.GetStream(FileMode.Create)))
                escritor.Write("<document xmlns=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><body><p><r><t>" + texto + "</t></r></p></body></document>");
        }

        private static XmlDocument LeeFirma(Package paquete)
        {
            var firma = new XmlDocument { PreserveWhitespace = true };
            firma.Load(paquete.GetPart(UriFirma).GetStream());
            return firma;
        }

        /// <summary>Por parte del manifiesto, si su SHA-256 coincide (relaciones: salida canónica del RelationshipTransform).</summary>
        private static Dictionary<string, bool> Manifiesto(Package paquete, XmlDocument firma)
        {
            var resultado = new Dictionary<string, bool>();
            foreach (var referencia in firma.GetElementsByTagName("Manifest", SignedXml.XmlDsigNamespaceUrl)[0].ChildNodes.OfType<XmlElement>())
            {
                string uri = referencia.GetAttribute("URI").Split('?')[0];
                var ids = referencia.GetElementsByTagName("RelationshipReference", "*").Cast<XmlElement>().Select(e => e.GetAttribute("SourceId")).ToList();
                var flujo = paquete.GetPart(new Uri(uri, UriKind.Relative)).GetStream();
                byte[] datos = ids.Count == 0 ? new BinaryReader(flujo).ReadBytes((int)flujo.Length) : Encoding.UTF8.GetBytes(
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(XDocument.Load(flujo).Root.Elements()
                        .Where(r => ids.Contains((string)r.Attribute("Id"))).OrderBy(r => (string)r.Attribute("Id"), StringComparer.Ordinal)
                        .Select(r => $"<Relationship {r.Attribute("Id")} {r.Attribute("Target")} TargetMode=\"{(string)r.Attribute("TargetMode") ?? "Internal"}\" {r.Attribute("Type")}></Relationship>"))
                    + "</Relationships>");
                string digesto = referencia.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText;
                resultado[uri] = Convert.ToBase64String(SHA256.Create().ComputeHash(datos)) == digesto;
            }
            return resultado;
        }
    }
}
