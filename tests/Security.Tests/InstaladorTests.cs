using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using InstaladorCertificados;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class InstaladorTests
    {
        private static X509Certificate2 Leer(byte[] certificado)
        {
            // The certificate is parsed by BouncyCastle and re-encoded as DER before it is loaded.
            return new X509Certificate2(new X509CertificateParser().ReadCertificate(certificado).GetEncoded());
        }

        /// <summary>
        /// Quita el certificado del almacen de la maquina y dice si estaba.
        /// </summary>
        private static bool Quita(StoreName nombre, X509Certificate2 certificado)
        {
            // Opening the machine store for writing needs rights the test process must have.
            var almacen = new X509Store(nombre, StoreLocation.LocalMachine);
            almacen.Open(OpenFlags.ReadWrite);
            bool estaba = almacen.Certificates.Contains(certificado);
            // Removing a certificate that is not there does nothing, so this also serves as
            // cleanup before a test.
            almacen.Remove(certificado);
            almacen.Close();
            return estaba;
        }

        /// <summary>
        /// Pulsa "Instalar Certificados" en una carpeta de trabajo nueva; devuelve los mensajes mostrados y el
        /// xCertificados.xml escrito.
        /// </summary>
        private static string[] Instala(out string xml)
        {
            string anterior = Directory.GetCurrentDirectory();
            // The installer writes Certificados/xCertificados.xml relative to the current
            // directory, so each run starts empty.
            Directory.SetCurrentDirectory(Datos.CarpetaTemporal());
            try
            {
                // The watcher is started before the click, because the click shows a modal box
                // that only the watcher closes.
                using (var dialogos = new Dialogos())
                using (var forma = new frmInstalarCertificados())
                {
                    forma.Show();
                    ((Button)forma.Controls["txtInstalarCertificados"]).PerformClick();
                    // PerformClick is synchronous, so the file must already exist here.
                    xml = File.ReadAllText(Path.Combine("Certificados", "xCertificados.xml"));
                    return dialogos.Mensajes;
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(anterior);
            }
        }

        [Fact]
        public void InstalarCertificadosRegistraRaizYAutoridad()
        {
            string xml;
            string archivoRaiz = Directory.GetFiles(Path.Combine(Datos.Carpeta, "sitio", "Root"), "*.cer").Single();
            X509Certificate2 raiz = Leer(File.ReadAllBytes(archivoRaiz)), autoridad = Leer(Datos.Ca());
            // The certificates are removed first, so the Quita results below prove the click
            // installed them and they are not leftovers.
            Quita(StoreName.AuthRoot, raiz);
            Quita(StoreName.CertificateAuthority, autoridad);

            Assert.Equal(new[] { "Sus Certificados han sido instalados correctamente" }, Instala(out xml));
            Assert.True(Quita(StoreName.AuthRoot, raiz));
            Assert.True(Quita(StoreName.CertificateAuthority, autoridad));
            Assert.Contains(Path.GetFileName(archivoRaiz), xml);
            Assert.Contains(Path.GetFileName(Directory.GetFiles(Path.Combine(Datos.Carpeta, "sitio"), "*.cer").Single()), xml);
        }

        [Fact]
        public void InstalarCertificadosSinSitioMuestraElErrorDeDescarga()
        {
            string xml;
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // This proxy answers nothing, so every download fails. The setting is process-wide and
            // is restored in finally.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                Assert.StartsWith("Ocurrió un error al descargar los certificados", Instala(out xml).Single());
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void InstalarCertificadosConUnCertificadoIlegibleMuestraElError()
        {
            // Roto.cer goes into the shared sitio folder, so lista.txt offers it. It must be
            // deleted afterwards, because Ca() and other tests expect a single .cer there.
            string xml, roto = Path.Combine(Datos.Carpeta, "sitio", "Roto.cer");
            File.WriteAllText(roto, "no soy un certificado");
            try
            {
                Assert.StartsWith("Ocurrió un error al descargar los certificados", Instala(out xml).Single());
            }
            finally
            {
                File.Delete(roto);
            }
        }

        [Fact]
        public void SalirCierraElPrograma()
        {
            // An array lets the lambda hand the form back from the other thread.
            var forma = new frmInstalarCertificados[1];
            var hilo = new Thread(() =>
            {
                forma[0] = new frmInstalarCertificados();
                forma[0].Shown += (s, e) => ((Button)forma[0].Controls["btnSalir"]).PerformClick();
                Application.Run(forma[0]);
            });
            // WinForms needs an STA thread. Application.Run pumps messages until the form closes.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();

            // The timeout turns a form that never closes into a failure instead of a hung run.
            Assert.True(hilo.Join(30000));
            // Application.Run disposes its main form when it closes.
            Assert.True(forma[0].IsDisposed);
        }
    }
}
