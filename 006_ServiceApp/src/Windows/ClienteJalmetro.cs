/*
 * Signs a single document and packs the temporary output folder into the file named by FileOutPut.
 * The zip step gets the certificate resource "Llave" and a true flag, where ClienteZip passes null
 * and false. It also opens a fixed verification page through explorer.exe. The constructor wires
 * the background worker, so a run can start right after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;

namespace ServiceApp.Windows
{
    public class ClienteJalmetro : ServiceCriptoWindows, ServiceAppInterfases.IClienteJalmetro
    {
        public ClienteJalmetro(ToolStripSplitButton toolLblBitacoraName, ToolStripStatusLabel toolPgbMensaje, ToolStripProgressBar pgbProgreso, Dictionary<string,object> controlesUI):base(toolLblBitacoraName,toolPgbMensaje,pgbProgreso,controlesUI)
        {
            InicializaWorker();
        }
        protected override void GeneraZip()
        {
            // A null or empty FileOutPut writes no archive and reports the problem through
            // OnError.
            if (!string.IsNullOrEmpty(FileOutPut))
            {
                mFirmaDocumento.GeneraZip(mFirmaDocumento.RutaTemporal, FileOutPut,mFirmaDocumento.GetCertificadoResource("Llave"),true);
            }
            else
            {
                OnError("No se ha definido un nombre jalmetro valido");
            }
        }

        /// <summary>
        /// As in ClienteZip: more than one document fails validation, and the first one, when
        /// there is one, is checked.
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
            if (mFirmaDocumento.Error) bValida = false;
            return bValida;
        }

        public void ShowEnlaceJalmetroViewer()
        {
            try
            {
                // A failure to launch explorer.exe is reported through OnError rather than thrown
                // to the caller.
                Process.Start("explorer.exe", "http://diariooficial.gob.mx/entrega_publicacion_verifJALMETRO.php");
            }
            catch (Exception ex)
            {
                OnError(string.Format("Error al mostrar el enlace {0}",ex.Message));
            }
        }
    }
}
