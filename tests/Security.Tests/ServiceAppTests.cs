using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DataLayer;
using iTextSharp.text.pdf;
using ServiceApp;
using ServiceApp.Windows;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Los trabajos de ServiceApp desde su ventana, como los haría una persona, contra el servidor simulado.
    /// </summary>
    public class ServiceAppTests : IDisposable
    {
        /// <summary>
        /// The run ends with this prompt, so every helper waits for it. Both texts are compared
        /// exactly.
        /// </summary>
        private const string Otro = "¿Desea firmar otro documento?";
        private const string Exito = "Operación terminada satisfactoriamente";
        /// <summary>
        /// Tests pick the bitácora .xml and the report .html from here with Single(), so exactly
        /// one of each must be present when they look.
        /// </summary>
        private static readonly string Temporal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalmetro", "Temp");
        private readonly string mAnterior = Directory.GetCurrentDirectory();
        private readonly frmMain mVentana = new frmMain();

        public ServiceAppTests()
        {
            // The field initializer has already built the form, so only Show and later actions see
            // this directory. Dispose restores the previous one for other tests.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            mVentana.Show();
        }

        public void Dispose()
        {
            mVentana.Dispose();
            Directory.SetCurrentDirectory(mAnterior);
        }

        private T Campo<T>(string nombre)
        {
            // GetField returns null for an unknown name, so renaming a control in frmMain shows up
            // here as a NullReferenceException, not as a failed assertion.
            return (T)typeof(frmMain).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mVentana);
        }

        private static void Espera(Func<bool> condicion)
        {
            // The test runs on the UI thread. DoEvents lets the window process its events and
            // dialogs, or the condition could never turn true. The last Assert turns the
            // three-minute timeout into a failure.
            DateTime limite = DateTime.Now.AddMinutes(3);
            while (!condicion() && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(condicion());
        }

        /// <summary>
        /// Llena la ventana, pulsa Firmar (y luego, si se da, hace <paramref name="durante"/>) y espera a que la
        /// ventana pregunte si se firma otro documento; devuelve los mensajes mostrados.
        /// </summary>
        private string[] Firma(string forma, string docs, string salida, string efirma, string clave = null, Action durante = null)
        {
            Campo<RadioButton>(forma).Checked = true;
            Campo<TextBox>("txtDocs").Text = docs;
            Campo<TextBox>("txtOut").Text = salida;
            Campo<TextBox>("txtCer").Text = Path.Combine(Datos.Carpeta, "efirma", efirma + ".cer");
            Campo<TextBox>("txtKey").Text = Path.Combine(Datos.Carpeta, "efirma", efirma + ".key");
            Campo<TextBox>("txtClave").Text = clave ?? Datos.Clave(efirma);
            // The Dialogos scope is opened before the click so messages from the start of the run
            // are recorded too.
            using (var dialogos = new Dialogos())
            {
                Campo<Button>("btnFirmar").PerformClick();
                // This runs while signing is still in progress, before the wait for the final
                // prompt.
                durante?.Invoke();
                Espera(() => dialogos.Mensajes.Contains(Otro));
                return dialogos.Mensajes;
            }
        }

        /// <summary>
        /// Lo que se le pidió abrir al explorer.exe de stubs/ (que lo anota en EXPLORADOR_LOG) durante la acción.
        /// </summary>
        private static string Explorado(Action accion)
        {
            string log = Environment.GetEnvironmentVariable("EXPLORADOR_LOG");
            // Only text appended after this offset is returned, so earlier entries in the shared
            // log never match.
            long antes = File.Exists(log) ? new FileInfo(log).Length : 0;
            accion();
            Espera(() => File.Exists(log) && new FileInfo(log).Length > antes);
            // The stub prefixes each entry with "explorer.exe: ", which is removed to leave just
            // the opened path.
            return File.ReadAllText(log).Substring((int)antes).Replace("explorer.exe: ", "").Trim();
        }

        private static void VerificaPdf(byte[] pdf)
        {
            AcroFields campos = new PdfReader(pdf).AcroFields;
            // Checking for at least one signature first stops the loop from passing without
            // verifying anything.
            Assert.NotEmpty(campos.GetSignatureNames());
            foreach (string nombre in campos.GetSignatureNames())
                Assert.True(campos.VerifySignature(nombre).Verify());
        }

        private static void VerificaDocx(byte[] docx)
        {
            // The docx check works on a path, so the bytes are written out first.
            string ruta = Path.Combine(Datos.CarpetaTemporal(), "firmado.docx");
            File.WriteAllBytes(ruta, docx);
            Assert.DoesNotContain(false, DigitalSignatureTests.VerificaDocx(ruta).Values);
        }

        [Theory]
        [InlineData(".pdf")]
        [InlineData(".docx")]
        public void JalmetroFirmaYCifraUnDocumento(string extension)
        {
            string dir = Datos.CarpetaTemporal(), salida = Path.Combine(dir, "salida.jalmetro");
            string documento = extension == ".pdf" ? Datos.Pdf(Path.Combine(dir, "a.pdf")) : Datos.Docx(Path.Combine(dir, "a.docx"));

            Assert.Equal(new[] { Exito, Otro }, Firma("rbJalmetro", documento, salida, "valida"));
            // The .jalmetro output is text encrypted with the "Llave" resource, and decrypting it
            // yields zip bytes.
            var zip = Datos.Zip(CifradoDesTests.Descifra(File.ReadAllText(salida), DCertificados.GetCertificadoResource("Llave")));
            // Ordinal order puts "Ocsp.res" first because 'O' (0x4F) sorts before 'a' (0x61).
            Assert.Equal(new[] { "Ocsp.res", "a" + extension, "a.tsa", "valida.cer" }, zip.Keys.OrderBy(n => n, StringComparer.Ordinal));
            if (extension == ".pdf")
                VerificaPdf(zip["a.pdf"]);
            else
                VerificaDocx(zip["a.docx"]);
        }

        [Fact]
        public void ZipConvierteElDocYLoFirma()
        {
            string dir = Datos.CarpetaTemporal(), salida = Path.Combine(dir, "salida.zip");

            Assert.Equal(new[] { Exito, Otro }, Firma("rbZip", Datos.Doc(Path.Combine(dir, "carta.doc")), salida, "valida"));
            VerificaDocx(Datos.Zip(File.ReadAllBytes(salida))["carta.docx"]);
        }

        [Fact]
        public void MultipleFirmaLaCarpetaEInformaLosNoFirmados()
        {
            string origen = Datos.CarpetaTemporal(), destino = Datos.CarpetaTemporal();
            Datos.Pdf(Path.Combine(origen, "a.pdf"));
            Datos.Docx(Path.Combine(origen, "b.docx"));
            // A header with no body is the one document out of three expected to fail. It must not
            // reach destino.
            File.WriteAllText(Path.Combine(origen, "roto.pdf"), "%PDF-1.4\nsin cuerpo");

            Firma("rbMultiple", origen, destino, "valida");
            Assert.Equal(new[] { "ArchivosRespuesta.zip", "a.pdf", "b.docx" }, Directory.GetFiles(destino).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            VerificaPdf(File.ReadAllBytes(Path.Combine(destino, "a.pdf")));
            VerificaDocx(File.ReadAllBytes(Path.Combine(destino, "b.docx")));
            Assert.Contains("Ocsp.res", Datos.Zip(File.ReadAllBytes(Path.Combine(destino, "ArchivosRespuesta.zip"))).Keys);
            Assert.Equal("1 Documentos con error de 3", Campo<ToolStripMenuItem>("tsmNoFirmados").Text);

            string informe = Directory.GetFiles(Temporal, "*.html").Single();
            // The stub's path is normalized to forward slashes to compare it with the path found
            // on disk.
            Assert.Equal(informe, Explorado(Campo<ToolStripMenuItem>("tsmNoFirmados").PerformClick).Replace('\\', '/'));
            Assert.Contains("roto.pdf", File.ReadAllText(informe));
        }

        [Fact]
        public void DetenerCancelaLaFirma()
        {
            string dir = Datos.CarpetaTemporal(), salida = Path.Combine(dir, "salida.zip");
            Button detener = Campo<Button>("btnDetener");

            string[] mensajes = Firma("rbZip", Datos.Pdf(Path.Combine(dir, "a.pdf")), salida, "valida", null, () =>
            {
                // PerformClick has no effect on a disabled button, so wait until the run enables
                // Detener.
                Espera(() => detener.Enabled);
                detener.PerformClick();
            });

            Assert.Contains("Proceso de firma cancelado.", mensajes);
            Assert.Equal("Operación cancelada por el usuario", Campo<ToolStripStatusLabel>("tslMensaje").Text);
            Assert.False(File.Exists(salida));
        }

        [Fact]
        public void LaBitacoraSeAbreYSeExporta()
        {
            string dir = Datos.CarpetaTemporal(), informe = Path.Combine(dir, "informe.xml");
            // A wrong password puts a CLAVES_INCORRECTAS entry in the bitácora, which the exported
            // report must contain.
            Firma("rbZip", Datos.Pdf(Path.Combine(dir, "a.pdf")), Path.Combine(dir, "salida.zip"), "valida", "incorrecta");

            string bitacora = Directory.GetFiles(Temporal, "*.xml").Single();
            Assert.Equal(bitacora, Explorado(Campo<ToolStripSplitButton>("tsbBitacora").PerformButtonClick).Replace('\\', '/'));
            using (var dialogos = new Dialogos())
            {
                Campo<ServiceCriptoWindows>("mCliente").SaveBitacora(informe);
                Espera(() => dialogos.Mensajes.Length > 0);
                Assert.Equal("Informe informe exportado correctamente", dialogos.Mensajes.Single());
            }
            Assert.Contains(ServiceApp.FirmaDocumento.CLAVES_INCORRECTAS, File.ReadAllText(informe));
        }

        [Fact]
        public void ElEnlaceAbreLaPaginaDeVerificacion()
        {
            MethodInfo clic = typeof(frmMain).GetMethod("lnkVerificar_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);

            // The handler is invoked with null sender and arguments, so it must not use them.
            Assert.Equal(ServiceApp.FirmaDocumento.UrlJalmetroViewer, Explorado(() => clic.Invoke(mVentana, new object[] { null, null })));
        }

        [Fact]
        public void VersionMuestraLaVersion()
        {
            using (var dialogos = new Dialogos())
            {
                Campo<Button>("btnVersion").PerformClick();
                Assert.Equal(new[] { ServiceCripto.VERSION }, dialogos.Mensajes);
            }
        }

        /// <summary>
        /// Los errores inofensivos que el código revisa: no se firma y se dice por qué (en un mensaje o en la bitácora).
        /// </summary>
        [Theory]
        [InlineData("valida", "", "a.pdf", "La contraseña no puede estar vacía")]
        [InlineData("valida", "incorrecta", "a.pdf", ServiceApp.FirmaDocumento.CLAVES_INCORRECTAS)]
        [InlineData("caducada", null, "a.pdf", "El certificado utilizado ha caducado")]
        [InlineData("revocada", null, "a.pdf", "revoked")]
        [InlineData("valida", null, "falso.pdf", "presenta problemas de formato")]
        public void LosErroresInofensivosNoFirman(string efirma, string clave, string documento, string motivo)
        {
            string dir = Datos.CarpetaTemporal(), salida = Path.Combine(dir, "salida.zip");
            string ruta = documento == "a.pdf" ? Datos.Pdf(Path.Combine(dir, documento)) : Path.Combine(dir, documento);
            // Only falso.pdf is plain text. Its missing output is not asserted, only the reason.
            if (!File.Exists(ruta)) File.WriteAllText(ruta, "no soy un pdf");

            string[] mensajes = Firma("rbZip", ruta, salida, efirma, clave);

            // The reason may appear in a message box or only in the bitácora, so both are searched
            // together.
            Assert.Contains(motivo, string.Join("\n", mensajes) + File.ReadAllText(Directory.GetFiles(Temporal, "*.xml").Single()));
            if (documento == "a.pdf")
                Assert.False(File.Exists(salida));
        }

        [Theory]
        [InlineData(0, "No se seleccionaron documentos para firmar")]
        [InlineData(2, "Solo es posible firmar un solo documento")]
        public void ZipFirmaSoloUnDocumento(int documentos, string motivo)
        {
            // The client is built straight from the window's controls, skipping the form's own
            // checks so the document count reaches the client's validation.
            var cliente = new ClienteZip(Campo<ToolStripSplitButton>("tsbBitacora"), Campo<ToolStripStatusLabel>("tslMensaje"), Campo<ToolStripProgressBar>("tspProgreso"), Campo<Dictionary<string, object>>("mControles"));
            for (int i = 0; i < documentos; i++)
                cliente.AddFileToSign(i + ".pdf", new byte[] { 1 });
            cliente.LlavePrivada = "clave";
            using (var dialogos = new Dialogos())
            {
                cliente.IniciaWorkAsync();
                Espera(() => dialogos.Mensajes.Contains(Otro));
                Assert.Contains(motivo, dialogos.Mensajes);
                Assert.DoesNotContain(Exito, dialogos.Mensajes);
            }
            // These rejections must be logged without any "Pila[" entry.
            Assert.DoesNotContain("Pila[", File.ReadAllText(Directory.GetFiles(Temporal, "*.xml").Single()));
        }
    }
}
