/*
 * Builds the list of timestamp servers the installer uses. It reads a locally stored XML list and
 * one downloaded over HTTP, deserializes both into lists of CTsa, merges them and writes the
 * merged list back to the local file. BuildListTsa drives that path and sends all file and network
 * access through the DTsa object in tsaData. GetListaTsa and ToXml convert between XML text and
 * List<CTsa> with XmlSerializer. When neither source yields any entries, the merge falls back to a
 * single built-in default entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace InstaladorCertificados
{
    public class CTsa
    {
        /// <summary>
        /// Data access helper created in the constructor; every load, download and save goes
        /// through it.
        /// </summary>
        protected DTsa tsaData;
        public String mUrl { get; set; }
        public int mId { get; set; }
        public String mNombre { get; set; }

        public CTsa()
        {
            tsaData = new DTsa();
        }

        public List<CTsa> GetListaTsa(String xServerTsa)
        {
            // Returns null rather than an empty list for a null or empty string; UnificaLista
            // treats a null list as empty.
            if (String.IsNullOrEmpty(xServerTsa))
                return null;

            // Serializar
            XmlSerializer serializer = new XmlSerializer(typeof(List<CTsa>), " ");
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);

            sw.Write(xServerTsa);
            sw.Flush();
            // The stream is rewound after writing so that the deserializer reads from the start.
            ms.Position = 0;
            return (List<CTsa>)serializer.Deserialize(ms);
        }

        public String ToXml(List<CTsa> lst)
        {
            // Serializar
            XmlSerializer serializer = new XmlSerializer(typeof(List<CTsa>), " ");
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms, Encoding.UTF8);

            serializer.Serialize(sw, lst);
            ms.Position = 0;
            StreamReader sr = new System.IO.StreamReader(ms);
            return sr.ReadToEnd();
        }

        protected bool Existe(CTsa tsa, List<CTsa> lst)
        {
            bool existe = false;

            foreach (var item in lst)
            {
                // Duplicates are detected by name alone; id and URL play no part.
                if (item.mNombre == tsa.mNombre)
                    return true;
            }
            return existe;
        }

        public List<CTsa> Default()
        {
            List<CTsa> lst = new List<CTsa>();

            lst.Add(new CTsa()
            {
                mId = 1,
                mNombre = "Default",
                mUrl = "http://tsa.sinpe.fi.cr/tsahttp/"
            });

            return lst;
        }

        public List<CTsa> UnificaLista(List<CTsa> lstLocal, List<CTsa> lstWeb)
        {
            List<CTsa> lst = Default();

            if (lstLocal == null)
                lstLocal = new List<CTsa>();

            if (lstWeb == null)
                lstWeb = new List<CTsa>();

            // The default entry survives only when both inputs are empty; any entry from either
            // source replaces it.
            if (lstLocal.Count > 0 || lstWeb.Count > 0)
            {
                lst = new List<CTsa>();
            }

            foreach (var item in lstLocal)
            {
                lst.Add(item);
            }

            // Local entries take precedence: a web entry is added only if no entry with the same
            // name is already present, e.g. local "A" and web "A","B" give the local "A" plus "B".
            foreach (var item in lstWeb)
            {
                if (!Existe(item, lst))
                {
                    lst.Add(item);
                }
            }

            // OrderBy is a stable sort, so entries with equal mId keep their local-then-web order.
            var tbl = from t in lst
                      orderby t.mId
                      select t;

            List<CTsa> lstOut = tbl.ToList();

            return lstOut;
        }

        public void SaveLista(List<CTsa> lista)
        {
            tsaData.SaveLista(ToXml(lista));
        }


        public List<CTsa> BuildListTsa()
        {
            List<CTsa> lstTsaLocal = GetListaTsa(tsaData.LoadTsaLocal());
            List<CTsa> lstTsaOnline = GetListaTsa(tsaData.DownLoadTsaOnline("http://tsa-servers.example/certificadosSAT/TSAServers.xml"));

            List<CTsa> lst = UnificaLista(lstTsaLocal, lstTsaOnline);

            // The merged list overwrites the local XML file, so the next run's local list includes
            // what was downloaded now.
            SaveLista(lst);

            return lst;
        }
    }
}
