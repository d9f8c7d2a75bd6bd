using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Datos de prueba: la PKI que genera el servidor simulado (SIMULADO_DATOS) y documentos hechos al vuelo.
    /// </summary>
    public static class Datos
    {
        /// <summary>
        /// The simulated server answers lista.txt by path alone, whatever the host.
        /// </summary>
        public const string Lista = "http://diariooficial.gob.mx/certificadosSAT/lista.txt";

        /// <summary>
        /// This is null when SIMULADO_DATOS is unset, and every Path.Combine below then throws
        /// ArgumentNullException.
        /// </summary>
        public static string Carpeta { get { return Environment.GetEnvironmentVariable("SIMULADO_DATOS"); } }

        public static byte[] Cer(string nombre) { return File.ReadAllBytes(Path.Combine(Carpeta, "efirma", nombre + ".cer")); }

        public static byte[] Key(string nombre) { return File.ReadAllBytes(Path.Combine(Carpeta, "efirma", nombre + ".key")); }

        /// <summary>
        /// Trim drops a trailing newline or spaces, so they are not sent as part of the password.
        /// </summary>
        public static string Clave(string nombre) { return File.ReadAllText(Path.Combine(Carpeta, "efirma", nombre + ".txt")).Trim(); }

        public static byte[] Ca()
        {
            // Single throws unless sitio holds exactly one .cer. While the Roto.cer test has its
            // extra file in place, this throws.
            return File.ReadAllBytes(Directory.GetFiles(Path.Combine(Carpeta, "sitio"), "*.cer").Single());
        }

        public static string CarpetaTemporal()
        {
            // Each call makes a new, unique folder; none is ever deleted. Because tests also
            // change the process-wide current directory, proxy and machine stores, parallel runs
            // are disabled for the assembly.
            string ruta = Path.Combine(Path.GetTempPath(), "pruebas_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        public static string Pdf(string ruta)
        {
            using (var fs = new FileStream(ruta, FileMode.Create))
            {
                var documento = new Document();
                // The writer must be attached before Open, or nothing is written to the stream.
                PdfWriter.GetInstance(documento, fs);
                documento.Open();
                documento.Add(new Paragraph("Documento de prueba"));
                documento.Close();
            }
            return ruta;
        }

        /// <summary>Un .doc real, hecho por LibreOffice a partir de texto.</summary>
        public static string Doc(string ruta)
        {
            string texto = Path.ChangeExtension(ruta, ".txt");
            File.WriteAllText(texto, "Documento de prueba");
            // LibreOffice names the output after the input's base name. Since texto is ruta with
            // .txt, the .doc lands exactly at ruta. WaitForExit makes sure it exists before the
            // text file is deleted.
            Process.Start(new ProcessStartInfo("soffice", "--headless --convert-to doc --outdir " + Path.GetDirectoryName(ruta) + " " + texto) { UseShellExecute = false }).WaitForExit();
            File.Delete(texto);
            return ruta;
        }

        public static Dictionary<string, byte[]> Zip(byte[] zip)
        {
            var entradas = new Dictionary<string, byte[]>();
            using (var archivo = new ZipArchive(new MemoryStream(zip)))
                foreach (ZipArchiveEntry entrada in archivo.Entries)
                    using (var contenido = new MemoryStream())
                    {
                        entrada.Open().CopyTo(contenido);
                        // Entries are keyed by file name without their folder, so two entries with
                        // the same name in different folders collapse and the last one wins.
                        entradas[entrada.Name] = contenido.ToArray();
                    }
            return entradas;
        }

        public static string Docx(string ruta)
        {
            // This is a minimal package: one main part plus the package-level officeDocument
            // relationship pointing to it.
            using (Package paquete = Package.Open(ruta, FileMode.Create))
            {
                var uri = new Uri("/word/document.xml", UriKind.Relative);
                PackagePart parte = paquete.CreatePart(uri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                byte[] xml = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Prueba</w:t></w:r></w:p></w:body></w:document>");
                using (Stream s = parte.GetStream())
                    s.Write(xml, 0, xml.Length);
                paquete.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            return ruta;
        }
    }
}
