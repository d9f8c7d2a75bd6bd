namespace OPC
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    #endregion using

    /// <summary>
    /// Tipos de paquete que se firman.
    /// </summary>
    public enum Types
    {
        XPS,
        Office
    }

    /// <summary>
    /// Firma un paquete OPC (.docx) como pide ECMA-376 parte 2, armando la firma XML-DSig con SignedXml
    /// (el PackageDigitalSignatureManager de Mono no está implementado).
    /// </summary>
    public class DigitalSignature
    {
        #region Constantes

        private const string NsRelaciones = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string NsFirmaDigital = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string TipoOrigen = NsRelaciones + "/digital-signature/origin";
        private const string TipoFirma = NsRelaciones + "/digital-signature/signature";
        private const string TipoContenidoRelaciones = "application/vnd.openxmlformats-package.relationships+xml";
        private const string TransformRelaciones = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        private const string CarpetaFirmas = "/_xmlsignatures/";
        private const string IdFirma = "idPackageSignature";

        #endregion Constantes

        #region Propiedades

        public Package package;
        public XpsDocument xpsDocument;
        public Types DocumentType { get; private set; }

        private string plantillaOffice;

        #endregion Propiedades

        #region Constructores

        /// <summary>
        /// Abre para actualizar el paquete que está en path.
        /// </summary>
        public DigitalSignature(string path)
        {
            package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite);
            DocumentType = Types.Office;
        }

        #endregion Constructores

        #region Metodos

        /// <summary>
        /// Guarda la plantilla de SignatureProperties del objeto Office: {0} es el Id de la firma y
        /// {1} el algoritmo de hash del manifiesto.
        /// </summary>
        public void SetOfficeDocument(string plantilla)
        {
            plantillaOffice = plantilla;
        }

        /// <summary>
        /// Firma todas las partes del paquete (menos las de firma) con el certificado; el hash es
        /// SHA-256 si algoritmo (p. ej. "SHA-256WITHRSA") lo nombra, si no SHA-1.
        /// </summary>
        public void SignDocument(X509Certificate2 certificado, string algoritmo)
        {
            bool sha256 = algoritmo.Contains("256");
            string metodoDigest = sha256 ? SignedXml.XmlDsigSHA256Url : SignedXml.XmlDsigSHA1Url;

            // Parte origen, relación del paquete a ella, y parte de la firma relacionada desde el origen
            var uriOrigen = new Uri(CarpetaFirmas + "origin.sigs", UriKind.Relative);
            var origen = package.PartExists(uriOrigen)
                ? package.GetPart(uriOrigen)
                : package.CreatePart(uriOrigen, "application/vnd.openxmlformats-package.digital-signature-origin");
            if (!package.GetRelationshipsByType(TipoOrigen).Any())
                package.CreateRelationship(uriOrigen, TargetMode.Internal, TipoOrigen);
            int n = 1;
            while (package.PartExists(new Uri(CarpetaFirmas + "sig" + n + ".xml", UriKind.Relative)))
                n++;
            var parteFirma = package.CreatePart(new Uri(CarpetaFirmas + "sig" + n + ".xml", UriKind.Relative),
                "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            origen.CreateRelationship(parteFirma.Uri, TargetMode.Internal, TipoFirma);
            // Escribe las partes de relaciones tal como quedarán, para calcular sus digestos
            package.Flush();

            var doc = new XmlDocument { PreserveWhitespace = true };
            var objetoPaquete = doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            var manifiesto = Agrega(objetoPaquete, "Manifest");
            using (var hash = sha256 ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
            {
                foreach (var parte in package.GetParts().Where(p => !p.Uri.OriginalString.StartsWith(CarpetaFirmas, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var referencia = Agrega(manifiesto, "Reference");
                    referencia.SetAttribute("URI", parte.Uri.OriginalString + "?ContentType=" + parte.ContentType);
                    byte[] datos;
                    using (var flujo = parte.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        if (parte.ContentType == TipoContenidoRelaciones)
                        {
                            var ids = new List<string>();
                            datos = TransformaRelaciones(flujo, ids);
                            var transforms = Agrega(referencia, "Transforms");
                            var transform = Agrega(transforms, "Transform", TransformRelaciones);
                            foreach (string id in ids)
                                Agrega(transform, "mdssi:RelationshipReference", null, NsFirmaDigital).SetAttribute("SourceId", id);
                            Agrega(transforms, "Transform", SignedXml.XmlDsigC14NTransformUrl);
                        }
                        else
                        {
                            var copia = new MemoryStream();
                            flujo.CopyTo(copia);
                            datos = copia.ToArray();
                        }
                    }
                    Agrega(referencia, "DigestMethod", metodoDigest);
                    Agrega(referencia, "DigestValue").InnerText = Convert.ToBase64String(hash.ComputeHash(datos));
                }
            }
            var propiedades = doc.CreateDocumentFragment();
            propiedades.InnerXml = "<SignatureProperties xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\">"
                + "<SignatureProperty Id=\"idSignatureTime\" Target=\"#" + IdFirma + "\">"
                + "<mdssi:SignatureTime xmlns:mdssi=\"" + NsFirmaDigital + "\"><mdssi:Format>YYYY-MM-DDThh:mm:ssTZD</mdssi:Format>"
                + "<mdssi:Value>" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "</mdssi:Value></mdssi:SignatureTime>"
                + "</SignatureProperty></SignatureProperties>";
            objetoPaquete.AppendChild(propiedades);
            var objetoOffice = doc.CreateDocumentFragment();
            objetoOffice.InnerXml = string.Format(plantillaOffice, IdFirma, metodoDigest).Trim();

            var firma = new SignedXml(doc) { SigningKey = certificado.GetRSAPrivateKey() };
            firma.Signature.Id = IdFirma;
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = sha256 ? SignedXml.XmlDsigRSASHA256Url : SignedXml.XmlDsigRSASHA1Url;
            AgregaObjeto(firma, "idPackageObject", objetoPaquete.ChildNodes, metodoDigest);
            AgregaObjeto(firma, "idOfficeObject", objetoOffice.ChildNodes, metodoDigest);
            firma.KeyInfo = new KeyInfo();
            firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            firma.ComputeSignature();

            doc.AppendChild(doc.ImportNode(firma.GetXml(), true));
            using (var flujo = parteFirma.GetStream(FileMode.Create, FileAccess.Write))
                doc.Save(flujo);
        }

        /// <summary>
        /// Crea el elemento nombre (con su atributo Algorithm, si se da) como último hijo de padre.
        /// </summary>
        private static XmlElement Agrega(XmlNode padre, string nombre, string algoritmo = null,
            string ns = SignedXml.XmlDsigNamespaceUrl)
        {
            var elemento = padre.OwnerDocument.CreateElement(nombre, ns);
            if (algoritmo != null)
                elemento.SetAttribute("Algorithm", algoritmo);
            return (XmlElement)padre.AppendChild(elemento);
        }

        /// <summary>
        /// Agrega a la firma el Object id con los nodos dados y una referencia a él desde SignedInfo.
        /// </summary>
        private static void AgregaObjeto(SignedXml firma, string id, XmlNodeList nodos, string metodoDigest)
        {
            firma.AddObject(new DataObject { Id = id, Data = nodos });
            firma.AddReference(new Reference("#" + id)
            {
                Type = "http://www.w3.org/2000/09/xmldsig#Object",
                DigestMethod = metodoDigest
            });
        }

        /// <summary>
        /// Salida del RelationshipTransform (ECMA-376-2) seguida de C14N: las relaciones, menos la del
        /// origen de firmas, ordenadas por Id y con TargetMode por omisión Internal. Deja sus Id en ids.
        /// </summary>
        private static byte[] TransformaRelaciones(Stream flujo, List<string> ids)
        {
            var original = new XmlDocument();
            original.Load(flujo);
            var salida = new XmlDocument();
            var raiz = salida.AppendChild(salida.CreateElement("Relationships", NsRelaciones));
            foreach (var relacion in original.GetElementsByTagName("Relationship", NsRelaciones).Cast<XmlElement>()
                .Where(r => r.GetAttribute("Type") != TipoOrigen)
                .OrderBy(r => r.GetAttribute("Id"), StringComparer.Ordinal))
            {
                ids.Add(relacion.GetAttribute("Id"));
                var elemento = salida.CreateElement("Relationship", NsRelaciones);
                foreach (string atributo in new[] { "Id", "Target", "Type" })
                    elemento.SetAttribute(atributo, relacion.GetAttribute(atributo));
                elemento.SetAttribute("TargetMode", relacion.HasAttribute("TargetMode") ? relacion.GetAttribute("TargetMode") : "Internal");
                raiz.AppendChild(elemento);
            }
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(salida);
            return ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
        }

        #endregion Metodos
    }

    /// <summary>
    /// Documento XPS; bajo Mono no hay biblioteca XPS, solo queda lo que WordSign llama.
    /// </summary>
    public class XpsDocument
    {
        public void Close()
        {
        }
    }
}
