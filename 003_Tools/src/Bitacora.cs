/*
 * Collects log entries in memory for one document and process, numbers each entry in arrival order
 * and stamps it with the collection's current Documento and Proceso. Entries arrive as ILog
 * objects, plain messages or exceptions, and every overload ends in AddEvento(ILog), which does
 * the numbering and stamping. NumErrores counts entries flagged fatal. The whole collection can be
 * written out as XML text, an XML file or an HTML table file. Set Documento and Proceso before
 * adding entries, because they are copied onto each entry when it is inserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using ToolsInterfases;

namespace Tools
{
    public class Bitacora : IBitacora
    {
        #region Propiedades
        /// <summary>
        /// Returns the live list, not a copy. If a caller sets it to null, NumErrores reports 0
        /// until AddEvento creates a new list.
        /// </summary>
        public List<Log> Eventos { get { return mEventos;} set { mEventos = value;} }
        List<Log> mEventos= null;
        public string Documento {get; set;}
        public string Proceso {get; set;}


        #endregion

        #region Constructores
        public Bitacora()
        {

            mEventos= new List<Log>();
        }
        #endregion

        #region Metodos

        #region Errores
        public int NumErrores
        {
            get { return mEventos != null ? GetErrores() : 0; }
        }

        /// <summary>
        /// Counts entries whose EsFatal is true. Any exception during the count makes it report 1
        /// instead.
        /// </summary>
        protected int GetErrores()
        {
            int errores = 0;
            try
            {
                IEnumerable<Log> eventosF = mEventos.Where(tbl=> tbl.EsFatal);
                if (eventosF!=null)
                {

                    errores = eventosF.Count();
                }

            }
            catch
            {
                errores = 1;
            }
            return errores;
        }

        public string ErrorActual {get; set;}
        #endregion

        #region Añadir
        /// <summary>
        /// Añade un evento a la bitácora
        /// </summary>
        /// <param name="evento"></param>
        /// <returns></returns>
        public int AddEvento(ILog evento)
        {
            // Ids follow the list size, so with three stored entries the next one gets 4. After
            // QuitaEventos the numbering restarts at 1. Any failure returns -1.
            int id = -1;
            try
            {
                if (mEventos == null)
                {
                    mEventos = new List<Log>();
                }
                if (mEventos.Count <= 0)
                {
                    id = 1;
                }
                
                else
                {
                    id = mEventos.Count + 1;
                }

                // Id, Documento and Proceso are written before the cast below. An ILog that is not
                // a Log is therefore stamped but never stored, and the call returns -1.
                evento.Id = id;
                evento.Documento =  Documento;
                evento.Proceso = Proceso;

                mEventos.Add((Log)evento);

            }
            catch (Exception)
            {

                id = -1;
            }
            return id;

        }

        public void AddEvento(string mensaje,bool isFatal)
        {
             Log log = new Log(mensaje);
             // Overrides the fatal flag that the message constructor sets to true. The new id is
             // discarded.
             log.EsFatal = isFatal;
             AddEvento(log);
        }

        /// <summary>
        /// Entries added here are always fatal, because Log(string) sets EsFatal, so each one
        /// raises NumErrores.
        /// </summary>
        public int AddEvento(string mensaje)
        {
            int id = 0;
            try
            {
                Log log = new Log(mensaje);
                id = AddEvento(log);

            }
            catch (Exception)
            {
                id = -1;
            }
            return id;

        }

        public int AddEvento(Exception error)
        {
            int id = 0;
            try
            {
                // Adds one entry per exception in the InnerException chain, outermost first, and
                // returns the id of the outermost entry. A null error ends in -1.
                Log log = new Log(String.Format("Error:[{0}] Pila[{1}]", error.Message, error.StackTrace));
                id = AddEvento(log);
                if(error.InnerException!=null)
                {
                    AddEvento(error.InnerException);
                }

            }
            catch (Exception)
            {
                id = -1;
            }
            return id;

        }
        #endregion

        #region Guardar

        /// <summary>
        /// Crea un documento xml con todos los eventos de la bitácora.
        /// </summary>
        public string ToXml()
        {
                      // Serializes the whole Bitacora, including Eventos, Documento and Proceso,
                      // into a memory stream. The stream is then rewound so the reader returns the
                      // text from the start.
                      XmlSerializer xs = new XmlSerializer(typeof(Bitacora), " ");

                        var ms = new MemoryStream();
                        StreamWriter sw = new StreamWriter(ms, UTF8Encoding.UTF8);
                        xs.Serialize(sw,this);

                        ms.Position = 0;
                        StreamReader sr = new StreamReader(ms);


                        return sr.ReadToEnd();
        }

        public void ToFile(string ruta)
        {
            using (StreamWriter sw = new StreamWriter(ruta))
            {
                sw.WriteLine(ToXml());
            }
        }
        #endregion

        #region Html

        protected string ToHtml()
        {
            StringBuilder eventos = new StringBuilder("");
            eventos.Append(string.Format("<table style=\"border:2px solid black\"><tr><th>Documento</th><th>Error</th></tr>"));
            
            foreach (var evento in Eventos)
            {
                // Each row shows the entry's Documento and Proceso under the two headers.
                eventos.Append(string.Format("<tr><td  style=\"border:1px solid black;\">{0}</td><td  style=\"border:1px solid black;\">{1}</td></tr>{2}", evento.Documento, evento.Proceso, Environment.NewLine));
            }
            eventos.Append(string.Format("</table>"));
            return eventos.ToString();
        }


        /// <summary>
        /// Crea un documento html con todos los eventos de la bitácora.
        /// </summary>
        public void ToInfoHtml(string ruta)
        {
            using (StreamWriter sw = new StreamWriter(ruta))
            {
                sw.WriteLine(ToHtml());
            }
        }
        #endregion
        
        public void QuitaEventos()
        {
            // Clear also empties the old list, so any reference obtained earlier through Eventos
            // sees no entries.
            mEventos.Clear();
            mEventos= new List<Log>();
        }


        #endregion
    }
}
