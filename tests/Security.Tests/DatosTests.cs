using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer;
using ServiceApp;
using Xunit;

namespace Security.Tests
{
    public class DatosTests
    {
        [Fact]
        public void BuildPathCreaCarpetasYArchivoVacio()
        {
            string anterior = Directory.GetCurrentDirectory();
            // BuildPath works relative to the current directory. A fresh folder guarantees
            // TsaServers does not exist beforehand, and finally restores the directory for later
            // tests.
            Directory.SetCurrentDirectory(Datos.CarpetaTemporal());
            try
            {
                DTsa.BuildPath(DTsa.PathFileServersTsa);

                Assert.True(Directory.Exists("TsaServers"));
                Assert.Equal(0, new FileInfo(Path.Combine("TsaServers", "TSAServers.xml")).Length);
            }
            finally
            {
                Directory.SetCurrentDirectory(anterior);
            }
        }

        [Fact]
        public void GetListFilesSeparaRaicesDeCertificados()
        {
            var sitio = new DirectoryInfo(Path.Combine(Datos.Carpeta, "sitio"));

            // false lists the .cer files of sitio; true lists those under sitio/Root, which
            // lista.txt prefixes with "Root\".
            Assert.Equal(sitio.GetFiles("*.cer").Select(f => f.Name).OrderBy(n => n), new DCertificados().GetListFiles(Datos.Lista, false).OrderBy(n => n));
            Assert.Equal(sitio.GetDirectories("Root")[0].GetFiles("*.cer").Select(f => f.Name).OrderBy(n => n), new DCertificados().GetListFiles(Datos.Lista, true).OrderBy(n => n));
        }

        [Fact]
        public void UnificaListaQuitaRepetidosYOrdena()
        {
            var tsa = new CTsa();
            var local = new List<CTsa> { new CTsa { mId = 3, mNombre = "B" }, new CTsa { mId = 1, mNombre = "A" } };
            var web = new List<CTsa> { new CTsa { mId = 2, mNombre = "A" }, new CTsa { mId = 2, mNombre = "C" } };

            // With no lists at all, a single "Default" entry is expected.
            Assert.Equal("Default", tsa.UnificaLista(null, null).Single().mNombre);
            // A, C, B is the order of mId 1, 2, 3 once one of the two "A" entries has been
            // dropped.
            Assert.Equal(new[] { "A", "C", "B" }, tsa.UnificaLista(local, web).Select(t => t.mNombre));
        }

        [Fact]
        public void ByResponsableNormalizaElNombre()
        {
            var certificados = new Certificados();
            certificados.ListCertificadosLocal.Add(new Certificado { Responsable = "jose_perez", Valor = "AQID" });

            // Valor is Base64: "AQID" is the bytes 1, 2, 3. " José Pérez " must match "jose_perez"
            // after trimming, lowercasing, dropping accents and turning the space into an
            // underscore.
            Assert.Equal(new byte[] { 1, 2, 3 }, certificados.ByResponsable(" José Pérez "));
            Assert.Null(certificados.ByResponsable("Otro"));
        }
    }
}
