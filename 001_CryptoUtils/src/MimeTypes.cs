/*
 * Classifies a file by comparing its first bytes with fixed header arrays and, for Word, by
 * opening a ZIP file as an OPC package. IsPdf and IsWord both go through Comienza, which reads
 * exactly as many bytes as the header holds. IsWord accepts any OLE-headed file at once. It
 * accepts a ZIP file only when one of its officeDocument relationships targets an existing part
 * whose content type contains the wordprocessing text.
 */
namespace CryptoUtils
{
    #region using

    using System;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;

    #endregion using

    /// <summary>
    /// Identifica el tipo de documento por su contenido, no por su nombre.
    /// </summary>
    public class MimeTypes
    {
        private const string RelacionDocumento = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private static readonly byte[] CabeceraPdf = { 0x25, 0x50, 0x44, 0x46 };
        private static readonly byte[] CabeceraOle = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        private static readonly byte[] CabeceraZip = { 0x50, 0x4B, 0x03, 0x04 };

        public static bool IsPdf(string ruta)
        {
            return Comienza(ruta, CabeceraPdf);
        }

        /// <summary>
        /// Un .doc es un archivo compuesto OLE; un .docx es un paquete OPC cuyo documento principal
        /// es de Word.
        /// </summary>
        public static bool IsWord(string ruta)
        {
            // Any file starting with the OLE header returns true without any look at its contents.
            if (Comienza(ruta, CabeceraOle))
                return true;
            if (!Comienza(ruta, CabeceraZip))
                return false;
            // Any exception while opening or reading the package gives false; exceptions from the
            // header checks above are not caught here.
            try
            {
                using (Package paquete = Package.Open(ruta, FileMode.Open, FileAccess.Read))
                {
                    foreach (PackageRelationship relacion in paquete.GetRelationshipsByType(RelacionDocumento))
                    {
                        // Package-level relationship targets are resolved against the root URI
                        // before the part is looked up.
                        Uri parte = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relacion.TargetUri);
                        if (paquete.PartExists(parte) && paquete.GetPart(parte).ContentType.Contains("wordprocessingml.document"))
                            return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static bool Comienza(string ruta, byte[] cabecera)
        {
            var leidos = new byte[cabecera.Length];
            using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read))
            {
                // A file shorter than the header returns false.
                if (fs.Read(leidos, 0, leidos.Length) < leidos.Length)
                    return false;
            }
            return leidos.SequenceEqual(cabecera);
        }
    }
}
