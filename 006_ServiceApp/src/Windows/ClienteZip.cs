/*
 * Signs one document and writes the temporary folder to the zip named by FileOutPut, with no key
 * resource and a false flag. The constructor creates the worker, so a run can start right after
 * construction.
 */
using ServiceAppInterfases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace ServiceApp.Windows
{
    public class ClienteZip : ServiceCriptoWindows, IClienteZip
    {
        public ClienteZip(ToolStripSplitButton toolLblBitacoraName, ToolStripStatusLabel toolPgbMensaje, ToolStripProgressBar pgbProgreso, Dictionary<string,object> controlesUI):base(toolLblBitacoraName,toolPgbMensaje,pgbProgreso,controlesUI)
        {
            InicializaWorker();
        }

        protected override void GeneraZip()
        {
            // A null or empty FileOutPut skips the archive and reports the problem via OnError.
            if (!string.IsNullOrEmpty(FileOutPut))
            {
                mFirmaDocumento.GeneraZip(mFirmaDocumento.RutaTemporal, FileOutPut,null,false);
            }
            else
            {
                OnError("No se ha definido un nombre zip valido");
            }
        }

        /// <summary>
        /// More than one document fails validation, but the first document, when there is one, is
        /// still checked by ValidaArchivo.
        /// </summary>
        protected override bool ValidarArchivosEntrada()
        {
            var bValida = base.ValidarArchivosEntrada();
            if (Documentos.Count() > 1)
            {
                ShowError("Solo es posible firmar un solo documento");
                bValida = false;
            }
            if (Documentos.Count() > 0) mFirmaDocumento.ValidaArchivo(Documentos[0].Ruta, Documentos[0].Contenido);
            // An error raised by ValidaArchivo turns the result false, even when the base check
            // passed.
            if (mFirmaDocumento.Error) bValida = false;
            return bValida;
        }

    }
}
