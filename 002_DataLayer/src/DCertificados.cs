/*
 * Reads certificate data from a local XML file, a .resx resource set and web addresses. Before the
 * local XML is read, DTsa.BuildPath creates any missing folder or empty file along its path. The
 * file's lines are then joined into one string with no separators. GetRequest fetches a page as
 * text, and both listing methods use it to pick out .cer file names. DownloadFile fetches raw
 * bytes instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;

namespace DataLayer
{
    public class DCertificados
    {
        public const string PathResourcesLocal = "Certificados\\JALMETRO_Resources.resx";
        public const string PathCertificadosLocal = ".\\Certificados\\xCertificados.xml";

        public string GetAllCertificados()
        {
            var certificados = new StringBuilder("");
            // Creates the Certificados folder and an empty xCertificados.xml when missing, so a
            // first run returns an empty string rather than failing.
            DTsa.BuildPath(PathCertificadosLocal);
            if (File.Exists(PathCertificadosLocal))
            {
                // Line breaks are dropped: lines "<a>" and "</a>" come back as "<a></a>".
                string[] registros = File.ReadAllLines(PathCertificadosLocal);
                foreach (string registro in registros)
                    certificados.Append(registro);
                return (certificados).ToString();
            }
            else
                return string.Empty;
        }

        public static byte[] GetCertificadoResource(string name)
        {
            byte [] xcer = null;
            using (ResXResourceSet resxSet = new ResXResourceSet(PathResourcesLocal))
            {
                // The lookup ignores case, and a name absent from the set yields null, which the
                // cast passes through.
                xcer = (byte[])resxSet.GetObject(name, true);
            }
            return xcer;
        }

        public string GetRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // GetResponse throws WebException for error statuses, so a failed request does not
            // come back as an empty string.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            string values = string.Empty;
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                values = reader.ReadToEnd();
            }
            return values;
        }

        public byte[] DownloadFile(string url)
        {
            // The body is taken as bytes, so a binary (DER) certificate comes back byte for byte.
            using (WebClient cliente = new WebClient())
            {
                return cliente.DownloadData(url);
            }
        }

        public List<string> GetListFiles2(string url)
        {
            string webPage = GetRequest(url);
            string fileName = string.Empty;
            var fichero = new List<string>();
            if (!string.IsNullOrEmpty(webPage))
            {
                // The page is lowercased before matching, so the returned names are lowercase too.
                foreach (Match m in Regex.Matches(webPage.ToLower(), "<a href=\\\"\\S+\">(?<name>\\S+)</a>"))
                {
                    // Keeps the text between the first '>' and the next '<': for <a
                    // href="x">a.cer</a> that is a.cer.
                    fileName = m.Value.Substring(m.Value.IndexOf('>') + 1);
                    fileName = fileName.Substring(0, fileName.IndexOf('<'));
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        if (System.IO.Path.GetExtension(fileName).ToLower().Replace(".", "") == "cer")
                        {
                            fichero.Add(fileName);
                        }
                    }
                }
            }
            return fichero;
        }

        protected int IsRoot(string cer)
        {
            // Counts backslash-separated segments: "Root\a.cer" gives 2 and "a.cer" gives 1.
            string[] dirs = cer.Split('\\');
            if (dirs == null)
                return 0;
            else
                return dirs.Length;
        }

        public List<string> GetListFiles(string url, bool isRoot)
        {
            string webPage = GetRequest(url);
            // The listing is read as plain text with one path per line, split on this platform's
            // line break.
            string[] lines = webPage.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            var fichero = new List<string>();

            foreach (string cer in lines)
            {
                // A position greater than zero accepts ".cer" anywhere except at the very start of
                // a line.
                if (cer.ToLower().IndexOf(".cer") > 0)
                {
                    if (isRoot)
                    {
                        // With isRoot, only nested entries are kept and their "Root\" prefix is
                        // removed, so "Root\ca.cer" becomes "ca.cer". Otherwise only
                        // single-segment names are kept.
                        if (IsRoot(cer) >= 2)
                        {
                            fichero.Add(cer.Replace("Root\\", ""));
                        }
                    }
                    else
                    {
                        if (IsRoot(cer) <= 1)
                        {
                            fichero.Add(cer);
                        }
                    }
                }
            }
            return fichero;
        }
    }
}
