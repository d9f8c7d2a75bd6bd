/*
 * Holds one log entry and keeps the Si/No text of ContinuaProcesoParaFirmar in step with the fatal
 * flag whenever EsFatal is set.
 */
using System;
using ToolsInterfases;

namespace Tools
{
    [Serializable]
    public class Log:ToolsInterfases.ILog
    {
        private bool esFatal = false;
        private string continuaProcesoParaFirmar;
        /// <summary>
        /// XmlSerializer needs this constructor. Entries created here start non-fatal, with
        /// ContinuaProcesoParaFirmar null until EsFatal is assigned.
        /// </summary>
        public Log()
        {

        }

        public Log(string mensajeError)
        {
            Mensaje = mensajeError;
            Fecha = DateTime.Now;
            EsFatal = true;
        }

        #region Propiedades
        public int Id { get; set; }
        public string Documento { get; set; }
        public string Proceso { get; set; }
        public string Mensaje { get; set; }
        public DateTime Fecha { get; set; }

        public bool EsFatal {
            get { return esFatal; }
            set { 
                esFatal = value;
                if (esFatal) continuaProcesoParaFirmar = "No"; else continuaProcesoParaFirmar = "Si";
            }
        }

        /// <summary>
        /// Setting this directly breaks the pairing with EsFatal until EsFatal is assigned again.
        /// </summary>
        public string ContinuaProcesoParaFirmar
        {
            get { return continuaProcesoParaFirmar; }
            set { continuaProcesoParaFirmar = value; }
        }
        #endregion
    }
}
