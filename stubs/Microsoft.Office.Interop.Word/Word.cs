// Stand-in de Microsoft.Office.Interop.Word: Word es un programa anfitrion (COM) que no existe
// aqui. Solo tiene los miembros que llama CryptoUtils.DocConvertidor; guardar como
// wdFormatXMLDocument entrega la conversion a LibreOffice (soffice --headless --convert-to docx).
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public enum WdSaveFormat { wdFormatXMLDocument = 12 }

    public enum WdSaveOptions { wdSaveChanges = -1 }

    public enum WdOriginalFormat { wdWordDocument = 0 }

    public interface _Application
    {
        Documents Documents { get; }
        bool Visible { get; set; }
        string Version { get; }
        void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument);
    }

    public interface _Document
    {
        void Convert();
        void SaveAs(ref object fileName, ref object fileFormat, ref object a3, ref object a4, ref object a5, ref object a6,
            ref object a7, ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13,
            ref object a14, ref object a15, ref object a16);
        void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument);
    }

    public class ApplicationClass : _Application
    {
        private readonly Documents mDocuments = new Documents();
        public Documents Documents { get { return mDocuments; } }
        public bool Visible { get; set; }
        /// <summary>
        /// Fixed at "16.0" in this stub, whereas Word reports the version actually installed.
        /// </summary>
        public string Version { get { return "16.0"; } }
        /// <summary>
        /// Does nothing here; Word's Quit closes the application.
        /// </summary>
        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }
    }

    public class Documents
    {
        public _Document Open(ref object fileName, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6,
            ref object a7, ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13,
            ref object a14, ref object a15, ref object a16)
        {
            string ruta = RutaLocal(fileName);
            if (!File.Exists(ruta))
                throw new FileNotFoundException("No existe el documento", ruta);
            return new Document(ruta);
        }

        internal static string RutaLocal(object ruta)
        {
            return Path.GetFullPath(ruta.ToString().Replace('\\', Path.DirectorySeparatorChar));
        }
    }

    public class Document : _Document
    {
        private readonly string mRuta;

        public Document(string ruta)
        {
            mRuta = ruta;
        }

        /// <summary>
        /// Empty in this stub; Word's Convert upgrades the document to the newest file format.
        /// </summary>
        public void Convert() { }

        public void SaveAs(ref object fileName, ref object fileFormat, ref object a3, ref object a4, ref object a5, ref object a6,
            ref object a7, ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13,
            ref object a14, ref object a15, ref object a16)
        {
            // Only wdFormatXMLDocument is accepted and every other SaveAs argument is ignored,
            // whereas Word saves in many formats.
            if (!(fileFormat is WdSaveFormat) || (WdSaveFormat)fileFormat != WdSaveFormat.wdFormatXMLDocument)
                throw new NotSupportedException("Solo se guarda como wdFormatXMLDocument");
            string destino = Documents.RutaLocal(fileName);
            string carpeta = Path.Combine(Path.GetTempPath(), "word_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            try
            {
                var inicio = new ProcessStartInfo("soffice",
                    string.Format("-env:UserInstallation=file://{0}/perfil --headless --convert-to docx --outdir \"{0}\" \"{1}\"", carpeta, mRuta))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var proceso = Process.Start(inicio))
                {
                    proceso.StandardOutput.ReadToEnd();
                    proceso.StandardError.ReadToEnd();
                    proceso.WaitForExit();
                }
                string convertido = Path.Combine(carpeta, Path.GetFileNameWithoutExtension(mRuta) + ".docx");
                if (!File.Exists(convertido))
                    throw new IOException("LibreOffice no pudo convertir " + mRuta);
                if (File.Exists(destino))
                    File.Delete(destino);
                File.Move(convertido, destino);
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        /// <summary>
        /// Does nothing here; Word's Close closes the document.
        /// </summary>
        public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }
    }
}
