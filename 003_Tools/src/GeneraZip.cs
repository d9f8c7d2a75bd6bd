/*
 * Gathers a folder's .docx, .pdf, .res, .tsa and .cer files into a temporary subfolder and zips
 * that subfolder next to them. Optionally, it replaces the zip with an encrypted text file.
 * GeneraZipJalmetro is the entry point: it calls MoveFiles for each pattern, then BuildZip, which
 * also deletes the temporary folder. Problems are collected as text in Error and returned, but
 * file-system exceptions still propagate.
 */
using System;
using System.IO;
using System.IO.Compression;
using ToolsInterfases;
using CryptoUtils;

namespace Tools
{
    public class GeneraZip
    {
        /// <summary>
        /// Search patterns for Directory.GetFiles. JALMETRO and ZIP are bare extensions, used
        /// instead for name replacements.
        /// </summary>
        protected const string    DOCX = "*.docx";    
        protected const string PDF = "*.pdf";        
        protected const string    JALMETRO = ".jalmetro";           
        protected const string    ZIP = ".zip";        
        protected const string    RES = "*.res";           
        protected const string    TSA = "*.tsa";           
        protected const string    CER = "*.cer"; 

        /// <summary>
        /// Only the constructor empties this field. MoveFiles appends to it and LeerArchivos
        /// overwrites it, so a reused instance carries earlier messages forward.
        /// </summary>
        protected string Error;

        public GeneraZip()
	    {
            Error = string.Empty;

	}
        protected void MoveFiles(string[] files, string rutaDestino){
            if (files.Length > 0){

                for (int index = 0; index < files.Length; index++){


                    bool fileExists = File.Exists(files[index]);
                    if (!fileExists){
                        Error = Error + "Error: generaZip : El archivo : " + files[index]  + "No existe.";
                        continue;
                    }

                    // Moves the file into the destination folder under the same file name.
                    // File.Move throws if a file with that name is already there.
                    File.Move(files[index], rutaDestino + @"\" + Path.GetFileName(files[index]));

                }
            }
        }

        /// <summary>
        /// Output names come from the file-name part of strNomDes. For example, "lote.jalmetro"
        /// gives strPath\lote.zip, and after encryption strPath\lote.jalmetro. A strNomDes of
        /// "lote.zip" gives the same two names.
        /// </summary>
        public void BuildZip(string strPath, string strNomDes, string strrutaZip, bool bEncripta, byte[] llaveEncriptaZip)
        {
            //Se crea el archivo zip
            bool fileExists = File.Exists(strPath + @"\" + Path.GetFileName(strNomDes.Replace(JALMETRO, ZIP)));
            if (fileExists){
             File.Delete(strPath + @"\" + Path.GetFileName(strNomDes.Replace(JALMETRO, ZIP)));
            }
            ZipFile.CreateFromDirectory(strrutaZip, strPath + @"\" + Path.GetFileName(strNomDes.Replace(JALMETRO, ZIP)));
            fileExists = File.Exists(strPath + @"\" + Path.GetFileName(strNomDes.Replace(JALMETRO, ZIP)));
            // The temporary folder is removed once the zip is created, so its files then exist
            // only inside the archive.
            Directory.Delete(strrutaZip, true);
            if (bEncripta){
                byte[] bytes = LeerArchivos(strPath + @"\" + Path.GetFileName(strNomDes.Replace(JALMETRO, ZIP)));
                // If the read fails, the plain zip stays in place and the message is left in
                // Error.
                if (bytes == null) return;
                FileInfo fi = new FileInfo(strPath + @"\" + Path.GetFileName  (strNomDes.Replace(JALMETRO, ZIP)));
                fi.Delete();
                // CifradoDes.Encrypt takes the zip bytes and the key and returns a string. That
                // string is written as text in place of the deleted zip.
                String strArchivo = new CifradoDes().Encrypt(bytes, llaveEncriptaZip);
                using (StreamWriter sw = new StreamWriter(strPath + @"\" + Path.GetFileName(strNomDes.Replace(ZIP, JALMETRO)))){
                    sw.Write(strArchivo);
                    sw.Flush();
                    sw.Dispose();
                    sw.Close();
                }
            }
             
        }

        public string GeneraZipJalmetro(string strPath, string strNomDes, byte[] llaveEncriptaZip, bool bEncripta)
        {
            //directorio temporal donde se van a guardar los archivos que se van a añadir al zip y que el jalmetro
            //los reciba de manera correcta
            string strrutaZip = strPath + "\\Firmas" + DateTime.Now.ToShortDateString().Replace("/", "");
            bool pathExist = Directory.Exists(strPath);
            string resultado = String.Empty;
            if (!pathExist){
                return "Error: generaZip : La ruta de los archivos no existe" ;
            }
            Directory.CreateDirectory(strrutaZip);

            //Se juntan los archivos a una sola ruta
            MoveFiles(Directory.GetFiles(strPath, DOCX), strrutaZip);
            MoveFiles(Directory.GetFiles(strPath, PDF), strrutaZip);
            MoveFiles(Directory.GetFiles(strPath, RES), strrutaZip);
            MoveFiles(Directory.GetFiles(strPath, TSA), strrutaZip);
            MoveFiles(Directory.GetFiles(strPath, CER), strrutaZip);

            if ( resultado != "" ) return resultado;

            BuildZip(strPath, strNomDes, strrutaZip, bEncripta, llaveEncriptaZip);
            return Error;
                        

        }

        /// <summary>
        /// Reads the whole file in one call. Any exception overwrites Error and returns null.
        /// </summary>
        protected byte[] LeerArchivos(string path){
            try{
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            byte[] bytes = new byte[fileStream.Length];
            fileStream.Read(bytes, 0, Convert.ToInt32(fileStream.Length));
            fileStream.Close();
            return bytes;
            }catch( Exception){
                Error = "No se pudo encontrar su archivo: " + path;
                return null;
            }
        }
        
    }
}
