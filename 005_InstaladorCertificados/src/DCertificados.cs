/*
 * Provides file and network access for certificates. It reads the local certificate XML, reads
 * byte arrays from a .resx file, fetches pages and files over HTTP, and extracts .cer file names
 * from a server's HTML directory listing or from a plain-text list. Paths are relative to the
 * working directory, and GetAllCertificados first makes sure the folder and file exist through
 * DTsa.BuildPath.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Resources;
using System.Collections.Generic;

namespace InstaladorCertificados
{
    // Clase que contiene las rutas de operacion y manejador de archivos del folder Certificados
    public class DCertificados
    {
        public const string PathResourcesLocal = "Certificados\\JALMETRO_Resources.resx";
        public const string PathCertificadosLocal = ".\\Certificados\\xCertificados.xml";

        public String GetAllCertificados()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("");

            // BuildPath creates missing folders and an empty file; if it fails, an empty string is
            // returned.
            if (DTsa.BuildPath(PathCertificadosLocal))
            {
                if (File.Exists(PathCertificadosLocal))
                {
                    FileInfo fi = new System.IO.FileInfo(PathCertificadosLocal);
                    if (fi.Length != 0)
                    {
                        try
                        {
                            // Lines are joined with no separator; a read error is swallowed,
                            // leaving an empty string.
                            String[] txts = File.ReadAllLines(PathCertificadosLocal);

                            foreach (String txt in txts)
                            {
                                sb.Append(txt);
                            }
                        }
                        catch(Exception)
                        {

                        }
                    }
                }

                return sb.ToString();
            }
            else
                return string.Empty;
        }

        public static byte[] GetCertificadoResource(string name)
        {
            byte[] certificado = null;

            using (ResXResourceSet res = new ResXResourceSet(PathResourcesLocal))
            {
                // The lookup ignores case; a missing entry yields null, and an entry that is not a
                // byte array throws InvalidCastException.
                certificado = (byte[])res.GetObject(name, true);
            }

            return certificado;
        }

        public string GetRequest(String url)
        {
            HttpWebRequest oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            // GetResponse throws WebException for error status codes, so callers receive an
            // exception, not an empty string.
            HttpWebResponse oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();
            string resultado = string.Empty;
     
            using (StreamReader oStreamReader = new StreamReader(oHttpWebResponse.GetResponseStream()))
            {
                resultado = oStreamReader.ReadToEnd();
            }
            return resultado;
        }

        public byte[] DownloadFile(string url)
        {
            using (WebClient oWebClient = new WebClient())
            {
                return oWebClient.DownloadData(url);
            }
        }

        public List<string> GetListFiles2(string url)
      {
          string resultado = GetRequest(url);

          string strConcat = string.Empty;
          List<string> lst = new List<string>();

          if (!string.IsNullOrEmpty(resultado))
          {
              // Matches anchor tags in the lowercased HTML and keeps the link text when its
              // extension is cer, e.g. <a href="x/a.cer">a.cer</a> gives "a.cer"; all results come
              // out lowercase.
              foreach (Match m in Regex.Matches(resultado.ToLower(), "<a href=\"\\S+\">(?<name>\\S+)</a>"))
              {
                  strConcat = m.Value.Substring(m.Value.IndexOf('>') + 1);
                  strConcat = strConcat.Substring(0, strConcat.IndexOf('<'));
                  if (!string.IsNullOrEmpty(strConcat))
                  {
                      if (Path.GetExtension(strConcat).ToLower().Replace(".", "") == "cer")
                      {
                          lst.Add(strConcat);
                      }
                  }

              }
          }

          return lst;
      }

        protected int IsRoot(string cer)
        {
            // Counts backslash-separated parts: "Root\a.cer" gives 2 and "a.cer" gives 1.
            string[] aux = cer.Split('\\');
            if (aux == null)
                return 0;

            return aux.Length;
        }

        public List<string> GetListFiles(string url, bool isRoot)
      {
          string resultado = GetRequest(url);
          // Expects one path per line, separated by Environment.NewLine; a line counts only if
          // ".cer" appears after its first character, in any case.
          string[] aux = resultado.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
          List<string> lst = new List<string>();
          foreach (string item in aux)
          {
              if (item.ToLower().IndexOf(".cer") > 0)
              {
                  if (isRoot)
                  {
                      // Root mode keeps lines with at least one backslash and strips the "Root\"
                      // prefix; the other mode keeps only lines with no backslash.
                      if (IsRoot(item) >= 2)
                      {
                          lst.Add(item.Replace("Root\\", ""));
                      }
                  }
                  else
                  {
                      if (IsRoot(item) <= 1)
                      {
                          lst.Add(item);
                      }
                  }
              }
          }

          return lst;
      }
    }
}
