/*
 * Static helpers that create folders and read a whole file into memory.
 */
using System;
using System.IO;
using ToolsInterfases;

namespace Tools
{
    public class Tools
    {
           
        /// <summary>
        /// Unlike the overload below, this one records exceptions in bitacora instead of throwing
        /// them, and each recorded exception counts as a fatal error.
        /// </summary>
        public static void CreaDirectorio(IBitacora bitacora,string ruta)
        {
            try
            {
                CreaDirectorio(ruta);

            }
            catch (Exception ex)
            {
                bitacora.AddEvento(ex);          
            }
        }

        public static void CreaDirectorio(string ruta)
        {            

                // Does nothing when the folder already exists.
                Directory.CreateDirectory(ruta);
           
        }

        public static byte[]  LeerArchivos(string path)
        {
   
            byte[] bytes;
            
                // There is no catch here, so a missing or locked file throws to the caller, unlike
                // GeneraZip.LeerArchivos, which returns null.
                FileStream fileStream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                 bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, Convert.ToInt32(fileStream.Length));
                fileStream.Close();
                return bytes;
            
        }
    }
}
