/*
 * Keeps the collection of certificates the installer knows about, which can be serialized to and
 * from XML, and fills it by downloading missing .cer files. RevisaCertificadosFaltantes walks a
 * list of file names. For each name not already in ListCertificadosLocal, AddCerificadoOnline
 * downloads the bytes, reads the responsible party from the subject DN with BouncyCastle and
 * appends the entry if it passes its checks. Failures come back as error strings instead of
 * exceptions. Lookups by responsible party normalize the name with LimpiaResponsable, and GetRoot
 * and GetList split the collection by the IsRoot flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.X509;
using System.Xml.Serialization;
using System.Text;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Collections;

namespace InstaladorCertificados
{
    // Almacena la informacion de los certificados
    public class Certificados
    {
        /// <summary>
        /// The single list that ToXml and Parse serialize; lookups, downloads and filters all read
        /// or extend it.
        /// </summary>
        public List<Certificado> ListCertificadosLocal { get; set; }

        public Certificados()
        {
            ListCertificadosLocal = new List<Certificado>();
        }

        public string ToXml()
        {
            // Serializar
            XmlSerializer serializer = new XmlSerializer(typeof(Certificados), " ");
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms, Encoding.UTF8);

            serializer.Serialize(sw, this);
            ms.Position = 0;
            StreamReader sr = new System.IO.StreamReader(ms);
            return sr.ReadToEnd();
        }

        public static Certificados Parse(string xCertificados)
        {
            // Returns null for a null or empty string, which GetCertificados yields when the local
            // file is missing, empty or unreadable.
            if (String.IsNullOrEmpty(xCertificados))
                return null;

            // Serializar
            XmlSerializer serializer = new XmlSerializer(typeof(Certificados), " ");
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);

            sw.Write(xCertificados);
            sw.Flush();
            ms.Position = 0;
            return (Certificados)serializer.Deserialize(ms);
        }

        public static string GetCertificados()
        {
            DCertificados data = new DCertificados();
            return data.GetAllCertificados();
        }

        protected string LimpiaResponsable(string responsable)
        {
            // Quita espacios
            // Convierte a minusculas
            // Quita acentos
            // RESPONSABLE_DE_FIRMA

            return responsable.Trim().Replace(" ", "_").Replace("ó", "o").Replace("í", "i").Replace("á", "a").Replace("é", "e").ToLower();
        }

        public byte[] ByResponsable(string responsable)
        {
            string auxResponsable = LimpiaResponsable(responsable);

            // Stored names are only lowercased here, so they match only if they were saved already
            // normalized, as DescargaCertificado does. Returns the first match's bytes or null.
            var tbls = from tbl in ListCertificadosLocal
                       where tbl.Responsable.ToLower() == auxResponsable
                       select tbl;

            if (tbls != null)
            {
                if (tbls.Count() > 0)
                {
                    return tbls.First().ToByte();
                }
            }
            return null;
        }

        public byte[] GetCertificadoRoot(string[] strElementosRoot)
        {
            // Expects the array from GetResponsableRoot, where index 1 is the value after '='; an
            // array with fewer than two elements throws IndexOutOfRangeException.
            string auxResponsable = LimpiaResponsable(strElementosRoot[1]);

            var tbls = from tbl in ListCertificadosLocal
                       where tbl.Responsable.ToLower() == auxResponsable.ToLower()
                       select tbl;

            if (tbls != null)
            {
                if (tbls.Count() > 0)
                {
                    return tbls.First().ToByte();
                }
            }
            return null;
        }

        public string[] GetResponsableRoot(byte[] certificado, string propiedadEvaluar)
        {
            string[] items = new string[] { };
            X509CertificateParser bouncyParser = new Org.BouncyCastle.X509.X509CertificateParser();
            X509Certificate bouncy = bouncyParser.ReadCertificate(certificado);

            // Splits the issuer DN at commas and returns the first component that contains
            // propiedadEvaluar (case-insensitive), split at '='. For example, "CN=Root A" with
            // "cn" gives ["CN","Root A"]; with no match the empty array is returned.
            string[] elementosRoot = bouncy.IssuerDN.ToString().Split(',');
            foreach (string itemRootS in elementosRoot)
            {
                if (itemRootS.Trim().ToUpper().Contains(propiedadEvaluar.Trim().ToUpper()))
                {
                    items = itemRootS.Split('=');
                    break;
                }
            }

            return items;
        }

        protected string GetSubjectDNFromCertificate(bool isRoot, byte[] certificado)
        {
            // Se intenta obtener el responsable
            try
            {
                // A parse error is rethrown for a non-root certificate but becomes an empty name
                // for a root one.
                X509CertificateParser bouncyParser = new Org.BouncyCastle.X509.X509CertificateParser();
                X509Certificate bouncy = bouncyParser.ReadCertificate(certificado);

                // Picks subject DN values whose text contains "responsable" in any case and strips
                // "Responsable" and colons from the first one, e.g. "Responsable: Firma Digital"
                // gives "Firma Digital"; with no match the method returns an empty string.
                var responsables = (from v in bouncy.SubjectDN.GetValueList().ToArray()
                           where v.ToString().ToLower().Contains("responsable")
                           select v);
                if (responsables != null)
                {
                    if (responsables.Count() > 0)
                    {
                        return responsables.ToArray()[0].ToString().Replace("Responsable", "").Replace(":", "").Trim();
                    }
                }
                else
                {
                    // Si no se obtiene el responsable se deja vacio
                    return String.Empty;
                }
            }
            catch (Exception ex)
            {
                // Si da error es porque no tiene responsable, por lo que necesita vovler a lanzar la exception
                if (isRoot == false)
                    throw ex;
                else
                    return String.Empty;
            }
            return String.Empty;
        }

        protected string ValidaVigenciaCertificado(byte[] certificado)
        {
            return string.Empty;
        }

        protected Certificado DescargaCertificado(bool isRoot, string url, string file, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            // The progress callback is optional and is told the URL before the download starts.
            if (infoDescargaCertificado != null) infoDescargaCertificado(string.Format("Descargando [{0}]", url));

            DCertificados data = new DCertificados();
            // Network errors propagate to AddCerificadoOnline, which turns them into an error
            // string.
            byte[] bytesCertificado = data.DownloadFile(url);

            Certificado oCertificado = new Certificado();
            oCertificado.IsRoot = !isRoot;
            oCertificado.Archivo = file;
            oCertificado.Valor = Convert.ToBase64String(bytesCertificado);
            // The name is stored already normalized, so ByResponsable and GetCertificadoRoot can
            // match it after only lowercasing.
            oCertificado.Responsable = LimpiaResponsable(GetSubjectDNFromCertificate(isRoot, bytesCertificado));

            return oCertificado;
        }

        protected string AddCerificadoOnline(bool isRoot, string url, string certificadoName, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            // The file name is appended directly, so the base url must carry its own trailing
            // separator.
            string auxUrl = url + certificadoName;

            string msgError = string.Format("Ocurrio un error en el archivo {0}", auxUrl);

            try
            {
                Certificado oCertificado = null;
                string msgDetalle = string.Empty;

                // buscar el cer 
                var auxCer = from tbl in ListCertificadosLocal
                             where tbl.Archivo.ToLower() == certificadoName.ToLower()
                             select tbl;

                if (auxCer == null)
                {
                    oCertificado = DescargaCertificado(isRoot, auxUrl, certificadoName, infoDescargaCertificado);
                }
                else
                {
                    if (auxCer.Count() <= 0)
                    {
                        // Si no existe se descarga
                        oCertificado = DescargaCertificado(isRoot, auxUrl, certificadoName, infoDescargaCertificado);
                    }
                }

                // Si por algun motivo el certificado es vacio, no se puede agregar
                if (oCertificado != null)
                {
                    msgDetalle = ValidaVigenciaCertificado(oCertificado.ToByte());

                    // Accepted when the file name and content are present, the validity check
                    // returned empty, and either a responsible name was found or isRoot is false.
                    if (!string.IsNullOrEmpty(oCertificado.Archivo) && oCertificado.Valor != null && (!string.IsNullOrEmpty(oCertificado.Responsable) || isRoot == false) && string.IsNullOrEmpty(msgDetalle))
                    {
                        ListCertificadosLocal.Add(oCertificado);
                        return string.Empty;
                    }
                    else
                    {
                        // Concatenates every failing reason inside brackets after the file URL.
                        msgDetalle = msgError
                             + string.Format(" [{0}]", ((string.IsNullOrEmpty(oCertificado.Archivo) ? "El nombre del archivo esta vacio" : "")
                                                + (oCertificado.Valor == null ? "El certificado esta vacio" : "")
                                                + (string.IsNullOrEmpty(oCertificado.Responsable) ? "No fue posible obtener al responsable" : "")
                                                + (!string.IsNullOrEmpty(msgDetalle) ? msgDetalle : "")));
                        return msgDetalle;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any exception from downloading or parsing is reported as text, so one bad file
                // does not stop the loop in RevisaCertificadosFaltantes.
                return msgError + string.Format(" [{0}]", ex.Message);
            }
        }

        public List<string> RevisaCertificadosFaltantes(bool isRoot, List<string> lstCertificados, string url, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            List<string> lst = new List<string>();
            string error = string.Empty;
            // Each name is handled on its own, and only non-empty messages are kept, so an empty
            // result means every file was already present or was added.
            foreach (string item in lstCertificados)
            {
                error = AddCerificadoOnline(isRoot, url, item, infoDescargaCertificado);
                if (!string.IsNullOrEmpty(error))
                    lst.Add(error);
            }

            return lst;
        }


        public void Save(string ruta)
        {
            // Overwrites any existing file at ruta with the XML from ToXml.
            using (StreamWriter outputFile = new StreamWriter(ruta))
            {
                outputFile.WriteLine(this.ToXml());
            }
        }

        public List<Certificado> GetRoot()
        {
            IEnumerable<Certificado> certificados = new List<Certificado>();
            // An empty collection returns an empty list directly; otherwise only entries flagged
            // IsRoot are returned.
            if (this.ListCertificadosLocal.Count > 0)
            {
                certificados = from tbl in this.ListCertificadosLocal
                               where tbl.IsRoot == true
                               select tbl;
            }

            return certificados.ToList();
        }

        public List<Certificado> GetList()
        {
            IEnumerable<Certificado> certificados = new List<Certificado>();
            if (this.ListCertificadosLocal.Count > 0)
            {
                // The complement of GetRoot: the entries whose IsRoot is false.
                certificados = from tbl in this.ListCertificadosLocal
                               where tbl.IsRoot == false
                               select tbl;
            }

            return certificados.ToList();
        }
    }
}
