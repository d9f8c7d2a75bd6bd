/*
 * Keeps the TSA server list in a local XML file and can fetch a list from a URL through
 * DCertificados.GetRequest. BuildPath, also used by DCertificados, walks a backslash-separated
 * path. It creates each missing folder along the way, and an empty file when the last name
 * contains a dot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DataLayer
{
    public class DTsa
    {

        public const string PathFileServersTsa = ".\\TsaServers\\TSAServers.xml";

        public DTsa()
        {

        }

        public string LoadTsaLocal()
        {
            var xPaths = new StringBuilder("");
            // Ensures the file exists, so a first call returns an empty string. As with
            // certificates, the lines are joined without separators.
            BuildPath(PathFileServersTsa);
            if (File.Exists(DTsa.PathFileServersTsa))
            {
                string[] registros = File.ReadAllLines(DTsa.PathFileServersTsa);
                foreach (string registro in registros)
                    xPaths.Append(registro);
                return (xPaths).ToString();
            }
            else
                return string.Empty;
        }

        public string DownLoadTsaOnline(string url)
        {
            DCertificados ws = new DCertificados();
            return ws.GetRequest(url);
        }

        public void SaveLista(string xLista)
        {
            // Overwrites the whole file. The TsaServers folder must already exist, as it does
            // after LoadTsaLocal.
            using (StreamWriter outputFile = new StreamWriter(DTsa.PathFileServersTsa))
            {
                outputFile.WriteLine(xLista);
            }
        }

        public static void BuildPath(string path)
        {
            string[] lines = path.Split('\\');
            string sPath = string.Empty;
            for (int line = 0; line < lines.Length; line++)
            {
                sPath += string.IsNullOrEmpty(sPath) ? lines[line] : "\\" + lines[line];
                // A segment with no dot, or one starting with a dot such as ".", is treated as a
                // folder. ".\TsaServers\TSAServers.xml" yields the folders "." and ".\TsaServers",
                // then the file.
                if (lines[line].IndexOf(".") <= 0)
                {
                    if (!Directory.Exists(sPath))//verifica si existe la ruta
                        Directory.CreateDirectory(sPath);//Si no existe la ruta, la crea.
                }
                else
                {
                    if (!File.Exists(sPath))
                        File.Create(sPath).Dispose();
                }
            }
        }
    }
}
