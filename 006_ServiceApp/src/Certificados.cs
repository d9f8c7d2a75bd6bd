/*
 * Keeps a list of Certificado entries that is loaded from XML, completed by downloading missing
 * certificate files, and saved back. Callers get the stored text with GetCertificados and turn it
 * into an instance with Parse. RevisaCertificadosFaltantes then adds any named files not yet in
 * ListCertificadosLocal, and Save persists the result. Lookups by responsible party go through
 * LimpiaResponsable, so stored and requested names are compared in the same normalized form.
 * BouncyCastle parses certificate bytes to read issuer and subject fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Data;
using DataLayer;
using Org.BouncyCastle.X509;

namespace ServiceApp
{
    public class Certificados
    {
        private List<Certificado> _ListCertificadosLocal;

        public List<Certificado> ListCertificadosLocal
        {
            get { return _ListCertificadosLocal; }
            set { _ListCertificadosLocal = value; }
        }

        public Certificados()
        {
            ListCertificadosLocal = new List<Certificado>();
        }


        public string ToXml()
        {
            XmlSerializer serializador = new XmlSerializer(typeof(Certificados), " ");

            MemoryStream mm = new MemoryStream();

            System.IO.StreamWriter sw = new System.IO.StreamWriter(mm, System.Text.Encoding.UTF8);

            serializador.Serialize(sw, this);

            mm.Position = 0;

            StreamReader sr = new StreamReader(mm);

            return sr.ReadToEnd();
        }



        public static Certificados Parse(string xCertificados)
        {
            // Null or empty text returns null rather than an empty instance, so callers must check
            // before using the list.
            if (String.IsNullOrEmpty(xCertificados))
                return null;
            XmlSerializer serializador = new XmlSerializer(typeof(Certificados), " ");
            MemoryStream mm = new MemoryStream();
            StreamWriter sw = new StreamWriter(mm);
            sw.Write(xCertificados);
            sw.Flush();
            mm.Position = 0;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            return (Certificados)serializador.Deserialize(XmlReader.Create(mm, settings));
        }

        public static string GetCertificados()
        {
            DCertificados certificadosData = new DCertificados();

            return certificadosData.GetAllCertificados();
        }

        /// <summary>
        /// Trims, turns spaces into underscores, replaces the lowercase vowels ó, í, á and é, then
        /// lowercases. Uppercase accented letters are lowercased but keep their accent: " Área Raíz
        /// " becomes "área_raiz".
        /// </summary>
        protected string LimpiaResponsable(string responsable)
        {  
             return responsable.Trim().Replace(" ","_").Replace("ó", "o").Replace("í", "i").Replace("á", "a").Replace("é", "e").ToLower();
        }

        public byte[] ByResponsable(string responsable)
        {
            IEnumerable<Certificado> rs;

            string auxResponsable = LimpiaResponsable(responsable);

            // Stored Responsable values are normalized by DescargaCertificado, so lowercasing them
            // lets them equal the normalized input. The first match wins, and null means no match.
            rs = ListCertificadosLocal.Where(tbl => tbl.Responsable.ToLower() == auxResponsable);

          

            if (rs != null)
            {
                if (rs.Count() > 0)
                {
                    return rs.First().ToByte();
                }
            }

            return null;
        }

        public byte[] GetCertificadoRoot(string[] strElementosRoot)
        {
            IEnumerable<Certificado> rs;
            // Expects the name/value pair produced by GetResponsableRoot and takes index 1 as the
            // value; an array shorter than two elements throws IndexOutOfRangeException.
            string auxResponsable = LimpiaResponsable(strElementosRoot[1]);
            rs = ListCertificadosLocal.Where(tbl => tbl.Responsable.ToLower() == auxResponsable.ToLower());
            if (rs != null)
            {
                if (rs.Count() > 0)
                {
                    return rs.First().ToByte();
                }
            }

            return null;
        }

        public string[] GetResponsableRoot(byte[] certificado, string propiedadEvaluar)
        {
            string[] values = new string[0];
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate obj = parser.ReadCertificate(certificado);

            // Keeps the first issuer DN component whose text contains propiedadEvaluar, ignoring
            // case and surrounding spaces, and splits it on '=' so the result is normally
            // [attribute, value]. Matching is by substring, so a short key can hit an earlier
            // component. With no match, an empty array is returned.
            string[] rs = obj.IssuerDN.ToString().Split(',');
            foreach (string x in rs)
            {
                if (x.Trim().ToUpper().Contains(propiedadEvaluar.Trim().ToUpper()))
                {
                    values = x.Split('=');
                    break;
                }

            }
            return values;

        }

        protected string GetSubjectDNFromCertificate(bool isRoot, byte[] certificado)
        {

            string subjectDN;
            try
            {               
                X509CertificateParser parser = new X509CertificateParser();
                X509Certificate obj = parser.ReadCertificate(certificado);
                // Keeps the subject attribute values that contain "responsable" in any case. The
                // first one has the literal, case-sensitive "Responsable" and every colon removed,
                // e.g. "Responsable: Unidad Central" gives "Unidad Central".
                IEnumerable<object> rs = obj.SubjectDN.GetValueList().ToArray<object>().Where(v => v.ToString().ToLower().Contains("responsable"));
                if (rs != null)
                {
                    if (rs.Count() > 0)
                    {
                        subjectDN = rs.ToArray<object>()[0].ToString().Replace("Responsable", "").Replace(":","").Trim();
                    }
                    else
                    {
                        subjectDN = string.Empty;
                    }
                }
                else
                {
                    subjectDN = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Parse errors propagate for non-root calls but yield an empty name when isRoot is
                // true.
                if (!isRoot)
                    throw ex;
                else
                    subjectDN = string.Empty;
            }

            return subjectDN;
        }

        protected string ValidaVigenciaCertificado(byte[] certificado)
        {
            return string.Empty;
        }


        protected Certificado DescargaCertificado(bool isRoot, string url, string file, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            // Reports progress through the caller's callback before the download starts.
            infoDescargaCertificado(string.Format("Descargando [{0}]", url));
            DCertificados certificadosData = new DCertificados();
            byte[] result = certificadosData.DownloadFile(url);
            
            
            // The downloaded bytes are stored as base64, and the responsible name is read from
            // those same bytes and normalized with LimpiaResponsable.
            return new Certificado()
            {
                IsRoot = !isRoot,
                Archivo = file,
                Valor = Convert.ToBase64String(result),
                Responsable = LimpiaResponsable(GetSubjectDNFromCertificate(isRoot, result))
            };
        }

        protected string AddCerificadoOnline(bool isRoot, string url, string certificadoName, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            // The name is appended directly to url, so url must already end with its separator.
            string file = url + certificadoName;
            string msgError = string.Format("Ocurrio un error en el archivo {0}", file);
            try
            {


                Certificado certificado = null;
                string valor = string.Empty;
                // A file already in the list, compared by name case-insensitively, is not
                // downloaded again and produces no error.
                IEnumerable<Certificado> rs = ListCertificadosLocal.Where(tbl => tbl.Archivo.ToLower() == certificadoName.ToLower());

                if (rs == null)
                {
                    //Busca en el servidor
                    certificado = DescargaCertificado(isRoot, file, certificadoName, infoDescargaCertificado);

                }
                else
                {
                    if (rs.Count() <= 0)
                    {
                        //Busca en el servidor
                        certificado = DescargaCertificado(isRoot, file, certificadoName, infoDescargaCertificado);
                    }
                }
                if (certificado != null)
                {
                    valor = ValidaVigenciaCertificado(certificado.ToByte());

                    // The entry is added only when it has a file name, a value and an empty
                    // validity message. When isRoot is true it also needs a responsible name.
                    if (!String.IsNullOrEmpty(certificado.Archivo) && certificado.Valor != null && (!String.IsNullOrEmpty(certificado.Responsable) || !isRoot) && String.IsNullOrEmpty(valor))
                    {
                        ListCertificadosLocal.Add(certificado);
                        return string.Empty;
                    }
                    else
                    {
                        // Otherwise the reasons for the failed checks are concatenated inside
                        // brackets after the file name.
                        return string.Format("{0} [{1}]", msgError, (string.IsNullOrEmpty(certificado.Archivo) ? "El nombre del archivo esta vacio" : "") + (certificado.Valor == null ? "El certificado esta vacio" : "") + (String.IsNullOrEmpty(certificado.Responsable) ? "No fue posible obtener al responsable" : "") +
                            (!string.IsNullOrEmpty(valor) ? valor : ""));
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Download and parse exceptions become an error string instead of propagating, so
                // one bad file does not stop the remaining names.
                return string.Format("{0} [{1}]", msgError, ex.Message);
            }

        }

        public List<string> RevisaCertificadosFaltantes(bool isRoot, List<string> lstCertificados, string url, FirmaDocumento.InformaDescargaCertificado infoDescargaCertificado)
        {
            List<string> lstErrores = new List<string>();
            string msgError = string.Empty;
            // Each name is handled on its own, and an empty result means every file was present or
            // added. ListCertificadosLocal changes in place, so call Save afterwards to keep the
            // downloads.
            foreach (string k in lstCertificados)
            {
                msgError = AddCerificadoOnline(isRoot, url, k, infoDescargaCertificado);
                if (!String.IsNullOrEmpty(msgError))
                    lstErrores.Add(msgError);
            }

            return lstErrores;
        }

        public void Save(string ruta)
        {
            // Overwrites the file at ruta with the serialized XML followed by a newline.
            using (StreamWriter outputFile = new StreamWriter(ruta))
            {
                outputFile.WriteLine(ToXml());
            }
        }


        public List<Certificado> GetRoot()
        {
            // Returns a new list, so adding to it does not change ListCertificadosLocal.
            IEnumerable<Certificado> rs = ListCertificadosLocal.Where(tbl => tbl.IsRoot == true);
            return rs.ToList();

        }
    }
}
