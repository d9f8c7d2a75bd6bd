/*
 * Checks CryptoUtils helpers against files built by Datos in temporary folders. MimeTypes must
 * judge PDF and Word files by content rather than extension, OpenCerKey must flag an expired
 * certificate, Pkcs12Pfx must join certificate and key only with the right password, and
 * DocConvertidor must turn a .doc into something IsWord accepts.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using CryptoUtils;
using Xunit;

namespace Security.Tests
{
    public class CryptoUtilsTests
    {
        [Fact]
        public void MimeTypesJuzgaPorElContenido()
        {
            string dir = Datos.CarpetaTemporal();
            string pdf = Datos.Pdf(Path.Combine(dir, "a.pdf"));
            string docx = Datos.Docx(Path.Combine(dir, "a.docx"));
            string falso = Path.Combine(dir, "falso.pdf");
            // A text file with a .pdf name, which IsPdf must reject despite the extension.
            File.WriteAllText(falso, "no soy un pdf");
            string zip = Path.Combine(dir, "otro.docx");
            // A ZIP of a second temporary folder named .docx. IsWord has to look past the ZIP
            // header and the extension to reject it.
            ZipFile.CreateFromDirectory(Datos.CarpetaTemporal(), zip);
            string doc = Path.Combine(dir, "a.doc");
            // Ten bytes with no document body, so IsWord must accept the file from its leading
            // bytes alone.
            File.WriteAllBytes(doc, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0 });

            Assert.True(MimeTypes.IsPdf(pdf));
            Assert.False(MimeTypes.IsPdf(falso));
            Assert.False(MimeTypes.IsPdf(docx));
            Assert.True(MimeTypes.IsWord(docx));
            Assert.True(MimeTypes.IsWord(doc));
            Assert.False(MimeTypes.IsWord(zip));
            Assert.False(MimeTypes.IsWord(pdf));
        }

        [Fact]
        public void OpenCerKeyDiceSiElCertificadoCaduco()
        {
            // A current certificate yields an empty string; only the expired one produces text.
            Assert.Equal(string.Empty, new OpenCerKey().CertificateData(Datos.Cer("valida")));
            Assert.Contains("caducó", new OpenCerKey().CertificateData(Datos.Cer("caducada")));
        }

        [Fact]
        public void Pkcs12PfxUneCerYKeySoloConLaClaveCorrecta()
        {
            byte[] pfx = new Pkcs12Pfx().Generar(Datos.Key("valida"), Datos.Cer("valida"), Datos.Clave("valida"), Datos.Ca(), null, 2);
            var certificado = new X509Certificate2(pfx, Datos.Clave("valida"));

            Assert.True(certificado.HasPrivateKey);
            // A wrong password gives null rather than an exception.
            Assert.Null(new Pkcs12Pfx().Generar(Datos.Key("valida"), Datos.Cer("valida"), "incorrecta", Datos.Ca(), null, 2));
        }

        [Fact]
        public void DocConvertidorConvierteDocEnDocx()
        {
            string doc = Datos.Doc(Path.Combine(Datos.CarpetaTemporal(), "carta.doc"));
            string docx = Path.ChangeExtension(doc, ".docx");

            // ConvertirDocx reports success with the string "convertido".
            Assert.Equal("convertido", new DocConvertidor().ConvertirDocx(doc, docx));
            Assert.True(MimeTypes.IsWord(docx));
        }
    }
}
