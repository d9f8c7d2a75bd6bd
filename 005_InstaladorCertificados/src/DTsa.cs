/*
 * Stores the timestamp server list. It loads and saves a fixed XML file under a relative
 * TsaServers folder and downloads the online list through DCertificados.GetRequest. It also offers
 * BuildPath, shared with DCertificados, which creates each missing folder and the final file of a
 * relative path.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace InstaladorCertificados
{
    // Clase que contiene las rutas de operacion y manejador de archivos del folder TSA
    public class DTsa
    {
        public const string PathFileServersTsa = ".\\TsaServers\\TSAServers.xml";

        public DTsa()
        {
        }


        public String LoadTsaLocal()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("");

            // The result is ignored; the file is still read if it exists, so a failed build simply
            // yields an empty string.
            BuildPath(PathFileServersTsa);
            
                if (File.Exists(PathFileServersTsa))
                {
                    String[] txts = File.ReadAllLines(PathFileServersTsa);

                    foreach (String txt in txts)
                    {
                        sb.Append(txt);
                    }
                }

                // Lines are concatenated with no separator between them.
                return sb.ToString();
        }

        public string DownLoadTsaOnline(string url)
        {
            DCertificados data = new DCertificados(); 
            return data.GetRequest(url);
        }

        public void SaveLista(string xLista)
        {
            // Overwrites the whole file; the folder must already exist, which LoadTsaLocal ensures
            // when BuildListTsa calls it first.
            using (StreamWriter outputFile = new StreamWriter(PathFileServersTsa))
            {
                outputFile.WriteLine(xLista);
            }
        }

        public static bool BuildPath(String path)
        {
            bool exito = false;

            try
            {
                // Builds the path segment by segment. A segment with a dot after its first
                // character is created as an empty file, and any other segment as a folder. For
                // ".\TsaServers\TSAServers.xml", "." is treated as a folder, then TsaServers is
                // created as a folder and TSAServers.xml as a file.
                String[] items = path.Split('\\');
                String itemPath = string.Empty;

                for (int i = 0; i < items.Length; i++)
                {
                    itemPath += (string.IsNullOrEmpty(itemPath) ? items[i] : "\\" + items[i]);
                    if (items[i].IndexOf(".") > 0)
                    {
                        if (!File.Exists(itemPath))
                            File.Create(itemPath).Close();
                    }
                    else
                    {
                        if (!Directory.Exists(itemPath))
                            Directory.CreateDirectory(itemPath);
                    }
                }

                exito = true;
            }
            catch (Exception exc)
            {
                // On any failure it shows a message box suggesting running as administrator and
                // returns false.
                System.Windows.Forms.MessageBox.Show(exc.Message + "No tiene permiso para crear la Carpeta de certificados, intente ejecutando como administrador");
            }

            return exito;
        }

    }
}
