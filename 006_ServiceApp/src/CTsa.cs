/*
 * Manages a list of server entries, each with an id, a name and a URL, kept as XML by the DTsa
 * data layer. BuildListTsa drives the flow. It reads the locally stored XML and an XML list
 * downloaded from a fixed address, and GetListaTsa deserializes both. UnificaLista merges them,
 * SaveLista writes the merged list back, and the list is returned. Each CTsa instance creates its
 * own DTsa in the constructor, so even items inside a list carry one.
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

namespace ServiceApp
{
    public class CTsa
    {
        protected DTsa tsaData;

        public CTsa()
        {
            tsaData = new DTsa();
        }

        private string _mUrl;

        public string mUrl
        {
            get { return _mUrl; }
            set { _mUrl = value; }
        }

        private int _mId;

        public int mId
        {
            get { return _mId; }
            set { _mId = value; }
        }

        private string _mNombre;
        
        public string mNombre
        {
            get { return _mNombre; }
            set { _mNombre = value; }
        }

        public List<CTsa> GetListaTsa(string xServerTsa)
        {
            // Null or empty input yields null rather than an empty list; UnificaLista treats null
            // as empty.
            if (String.IsNullOrEmpty(xServerTsa))
                return null;
            // Uses the same type and default namespace as ToXml, so text produced there
            // deserializes here.
            XmlSerializer serializador = new XmlSerializer(typeof(List<CTsa>), " ");
            MemoryStream mm = new MemoryStream();
            StreamWriter sw = new StreamWriter(mm);
            sw.Write(xServerTsa);
            sw.Flush();
            mm.Position = 0;
            // DTDs are ignored and no resolver is set, so parsing fetches no external resources.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            return (List<CTsa>)serializador.Deserialize(XmlReader.Create(mm, settings));
        }

        public string ToXml(List<CTsa> lst)
        {
            XmlSerializer serializador = new XmlSerializer(typeof(List<CTsa>), " ");

            MemoryStream mm = new MemoryStream();

            System.IO.StreamWriter sw = new System.IO.StreamWriter(mm, System.Text.Encoding.UTF8);

            serializador.Serialize(sw, lst);

            // Rewinds after serializing so the reader starts at the beginning; StreamReader
            // detects the UTF-8 byte order mark written above.
            mm.Position = 0;

            StreamReader sr = new StreamReader(mm);

            return sr.ReadToEnd();
        }

        protected bool Existe(CTsa tsa, List<CTsa> lst)
        {
            bool existe = false;
            // Matches on mNombre only, with case-sensitive equality; ids and URLs are ignored.
            foreach (CTsa k in lst) {
                if (k.mNombre == tsa.mNombre)
                    return true;
            }

            return existe;
        }

        public List<CTsa> Default()
        {
            List<CTsa> lst = new List<CTsa>(){new CTsa(){mId=1,mNombre="Default",mUrl="http://tsa.sinpe.fi.cr/tsahttp/"}};

            return lst;
        }

        public List<CTsa> UnificaLista(List<CTsa> lstLocal, List<CTsa> lstWeb)
        {
            List<CTsa> lstAll = Default();

            if (lstLocal == null)
                lstLocal = new List<CTsa>();

            if (lstWeb == null)
                lstWeb = new List<CTsa>();

            // The default entry survives only when both inputs are empty; any local or downloaded
            // entry replaces it.
            if (lstLocal.Count>0 || lstWeb.Count > 0){
                        
                lstAll = new List<CTsa>();
            }


            // Local entries are all added, even duplicates among themselves, while downloaded
            // entries are skipped when their name already exists. Example: local {1,"A"} and web
            // {2,"A"},{3,"B"} give {1,"A"},{3,"B"}.
            foreach (CTsa k in lstLocal)
                {
                    lstAll.Add(k);
                }
            foreach (CTsa k in lstWeb)
                {
                    if (!Existe(k,lstAll))
                    {
                        lstAll.Add(k);
                    }
                }
            
            

            // OrderBy is stable, so entries sharing an mId keep their local-before-web order.
            IEnumerable<CTsa> rs = lstAll.OrderBy(tbl=>tbl.mId); 

            List<CTsa> lstUlt = rs.ToList<CTsa>();
            
            return lstUlt;
        }

        public void SaveLista(List<CTsa> lista)
        {
            tsaData.SaveLista(ToXml(lista));
        }

        public List<CTsa> BuildListTsa()
        {
            List<CTsa> lstLocalTsa = GetListaTsa(tsaData.LoadTsaLocal());
            List<CTsa> lstOnlineTsa = GetListaTsa(tsaData.DownLoadTsaOnline("http://diariooficial.gob.mx/certificadosSAT/TSAServers.xml"));

            List<CTsa> lstAllTsa = UnificaLista(lstLocalTsa, lstOnlineTsa);

            // The merged list is persisted before being returned, so the next local load already
            // includes downloaded entries.
            SaveLista(lstAllTsa);

            return lstAllTsa;
        }
    }
}
