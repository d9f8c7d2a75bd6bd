/*
 * Signs a list of documents in one background run and then sorts the results into an output
 * directory. SetFilesSign supplies the documents and the directory first. FirmaDocumentos signs
 * each document in turn, repeats the certificate's OCSP check once a five-minute window has
 * passed, and logs failures separately instead of stopping. GeneraZip then zips the response files
 * and moves the signed documents out. GeneraBitacoraFin merges the failures into the main log and
 * writes them to their own HTML report, and FirmaCompleted shows the count on a menu item.
 */
using ServiceAppInterfases;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Tools;
using System.Runtime.CompilerServices;

namespace ServiceApp.Windows
{
    public class ClienteMultiple : ServiceCriptoWindows, IClienteMultiple
    {
        protected ToolStripMenuItem mToolBtnNoSign;
        protected Tools.Bitacora mBitacoraFilesNoSign;
        protected int mDocsOK;
        /// <summary>
        /// Counts OCSP checks across every run of this instance, because FirmaDocumentos does not
        /// reset it.
        /// </summary>
        protected int mCallOcsp;
        /// <summary>
        /// Start of the current five-minute window, which is also the signing time handed to
        /// mFirmaDocumento.
        /// </summary>
        protected DateTime mHoraInicioProceso;
        public string NameFilesNoSing { get; set; }
        public ClienteMultiple(ToolStripSplitButton toolLblBitacoraName, ToolStripStatusLabel toolPgbMensaje, ToolStripProgressBar pgbProgreso,ToolStripMenuItem toolBtnNoSign, Dictionary<string, object> controlesUI): 
            base(toolLblBitacoraName,toolPgbMensaje,pgbProgreso,controlesUI)
        {
            mBitacoraFilesNoSign = new Tools.Bitacora();
            mToolBtnNoSign = toolBtnNoSign;
            mToolBtnNoSign.Visible = false;
            mDocsOK = 0;
            mCallOcsp = 0;
            InicializaWorker();
        }
        public void SetFilesSign(string pDirectorioDestino, List<CDocsSign> pDocumentos)
        {
            // Here FileOutPut is a directory, not a zip name: GeneraZip writes
            // ArchivosRespuesta.zip and the signed documents inside it. Call this before
            // IniciaWorkAsync.
            Documentos = pDocumentos;
            FileOutPut = pDirectorioDestino;
        }
        protected override void GeneraZip()
        {
            // The .res, .cer and .tsa files go into one subfolder so they can be zipped together
            // without a key resource, apart from the signed documents.
            Directory.CreateDirectory(mFirmaDocumento.RutaTemporal +"\\ArchivosRespuesta");
            MoveFiles(Directory.GetFiles(mFirmaDocumento.RutaTemporal,"*.res"), mFirmaDocumento.RutaTemporal +"\\ArchivosRespuesta");
            MoveFiles(Directory.GetFiles(mFirmaDocumento.RutaTemporal, "*.cer"), mFirmaDocumento.RutaTemporal + "\\ArchivosRespuesta");
            MoveFiles(Directory.GetFiles(mFirmaDocumento.RutaTemporal, "*.tsa"), mFirmaDocumento.RutaTemporal + "\\ArchivosRespuesta");
            mFirmaDocumento.GeneraZip(mFirmaDocumento.RutaTemporal +"\\ArchivosRespuesta",FileOutPut +"\\ArchivosRespuesta.zip",null,false);

            string origen, destino;
            // Signed documents move to the output directory and unsigned ones are deleted; an
            // error on one document is reported and the loop continues with the next.
            foreach (var item in Documentos)
            {
                try
                {
                    origen = mFirmaDocumento.RutaTemporal + "\\" + item.Nombre;
                    destino = FileOutPut + "\\" + item.Nombre;
                    if (item.Firmado)
                    {
                        File.Move(origen, destino);
                        File.Delete(origen);
                    }
                    else
                    {
                        File.Delete(origen);
                    }
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
                
            }
        }

        protected virtual void AddFile(CDocsSign documento, Exception error)
        {
           // The stack trace becomes the event, while the document name and the exception message
           // are set on the log before the event is added.
           ToolsInterfases.ILog log = new Tools.Log(string.Format("{0}",error.StackTrace));
           mBitacoraFilesNoSign.Documento = documento.Nombre;
           mBitacoraFilesNoSign.Proceso = error.Message;
           mBitacoraFilesNoSign.AddEvento(log);
        }

        protected virtual bool IsTime()
        {
            DateTime hFin = DateTime.Now;
            // The gap is taken in absolute minutes. Example: with a start of 10:00 and a time of
            // 10:06, the result is -6, turned into 6, so the window restarts at 10:06 and the
            // method returns true; at 10:03 the gap is 3 and it returns false. A start of
            // DateTime.MinValue gives true.
            TimeSpan iTime = mHoraInicioProceso - hFin;
            double nMinutes = iTime.TotalMinutes;
            if (nMinutes < 0)
                nMinutes *= -1;
            if (nMinutes >= 5)
            {
                mHoraInicioProceso = hFin;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The call counter is passed to the OCSP check; a failed check throws, so the current
        /// document is recorded as not signed, and reopens the window so the next document is
        /// checked again.
        /// </summary>
        protected virtual void RealizaValidaciones(byte[] nuevoCertificado)
        {
            mCallOcsp++;
            RevisaCerificadoViaOcsp(nuevoCertificado,mCallOcsp);

            if (mFirmaDocumento.Error)
            {
                mHoraInicioProceso = DateTime.MinValue;
                throw new Exception(mFirmaDocumento.MensajePrincipal);
            }
        }

        protected override void FirmaDocumentos(byte[] nuevoCertificado)
        {
            // Failures log and signed count start empty for each run, and the five-minute window
            // starts now, so the first document is signed without an OCSP check.
            mBitacoraFilesNoSign = new Tools.Bitacora();
            mDocsOK = 0;
            mHoraInicioProceso = DateTime.Now;
            foreach (var item in Documentos)
            {
                // Cancellation is checked only between documents, so the document being signed
                // finishes first.
                if (mWorker.CancellationPending)
                {
                    break;
                }
                // BuildTsaFile runs outside the try, so an exception from it ends the whole loop
                // instead of marking only this document.
                BuildTsaFile(item);
                try
                {
                    if (IsTime())
                    {
                       RealizaValidaciones(nuevoCertificado);
                    }
                    // Every document signed within one window gets that window's start as its
                    // signing time.
                    mFirmaDocumento.mHoraFirma = mHoraInicioProceso;
                    ShowInfoFirmaActual(item);
                    item.EsMultiple = true;
                    FirmarSimpleDocumento(nuevoCertificado, item);
                    item.Firmado = true;
                    mDocsOK++;
                }
                catch (Exception ex)
                {
                    item.Firmado = false;
                    AddFile(item, ex);
                }

            }
        }
        protected override void FirmaCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The base runs first to set the status text and the buttons. Any error while updating
            // the menu item afterwards is ignored.
            base.FirmaCompleted(sender,e);
            try
            {
                mToolBtnNoSign.Visible = true;
                if (mBitacoraFilesNoSign.NumErrores > 0)
                {
                    // Example: 3 failures out of 10 documents shows "3 Documentos con error de 10"
                    // and enables the item.
                    mToolBtnNoSign.Text = string.Format("{0} Documentos con error de {1}",mBitacoraFilesNoSign.NumErrores, Documentos.Count);
                    mToolBtnNoSign.Enabled = true;
                }
                else
                {
                    mToolBtnNoSign.Text = string.Format("{0} Documentos firmados CORRECTAMENTE",mDocsOK);
                    mToolBtnNoSign.Enabled = false;
                }
            }
            catch
            {
            }
        }
        protected override void GeneraBitacoraFin()
        {
            try
            {
                foreach (Tools.Log item in mBitacoraFilesNoSign.Eventos)
                {
                    // Failures are copied into the main log before the base writes it, so that log
                    // also lists each unsigned document.
                    mBitacora.Documento = item.Documento;
                    mBitacora.Proceso = item.Proceso;
                    mBitacora.AddEvento(item);
                }
                base.GeneraBitacoraFin();
                // The name comes from the last part of the output path. For example, FileOutPut
                // C:\Salida passes Salida_NOFIRMADOS to GetBitacoraName, and the report lands in
                // the temporary folder.
                NameFilesNoSing = mFirmaDocumento.RutaTemporal + "\\" + mFirmaDocumento.GetBitacoraName(Path.GetFileNameWithoutExtension(FileOutPut)+"_NOFIRMADOS") + ".html";
                mBitacoraFilesNoSign.Proceso = "Documentos no firmados";
                mBitacoraFilesNoSign.Documento = string.Format("{0} documentos con error",mBitacoraFilesNoSign.NumErrores);
                mBitacoraFilesNoSign.ToInfoHtml(NameFilesNoSing);
            }
            catch (Exception ex)
            {
                ShowError(string.Format("No fue posible generar el reporte de errores[{0}]",ex.Message));
            }
        }
    }
}
