/*
 * Connects the signing service to a Windows Forms screen. A BackgroundWorker runs the signing, and
 * its events drive a status label, a ten-step progress bar and the sign and exit buttons. A
 * subclass constructor must call InicializaWorker before IniciaWorkAsync can start a run. DoWork
 * disables the sign button through ConfiguraUI and then runs the base signing. Progress reports
 * move the bar, and completion sets a colored result message, restores the buttons and may clear
 * the input boxes. Controls are found by name in the supplied dictionary, and changes from the
 * worker thread go through the form stored as frmMain.
 */
using ServiceAppInterfases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace ServiceApp.Windows
{
    public abstract class ServiceCriptoWindows : ServiceCripto, IServiceCriptoWindows
    {
        /// <summary>
        /// Holds the named controls used by GetControlByName; when the constructor gets null this
        /// stays unset and every lookup returns null.
        /// </summary>
        protected Dictionary<string, object> mControlesUI;
        protected delegate void DelInhabilitaBoton(Button btn, Button btnSalir, bool Estatus);
        protected delegate void DelSetText(TextBox txt, string texto);
        public ToolStripSplitButton ToolLblBitacoraName { get; set; }
        public ToolStripStatusLabel ToolPgbMensaje { get; set; }
        public ToolStripProgressBar PgbProgreso { get; set; }
        public ServiceCriptoWindows(ToolStripSplitButton toolLblBitacoraName, ToolStripStatusLabel toolPgbMensaje, ToolStripProgressBar pgbProgreso, Dictionary<string, object> controlesUI)
		{
            try
            {
                ToolLblBitacoraName = toolLblBitacoraName;
                ToolPgbMensaje = toolPgbMensaje;
                PgbProgreso = pgbProgreso;
                // The log link stays hidden until GeneraBitacoraFin shows it at the end of a run.
                toolLblBitacoraName.Visible = false;
                LimpiaControles();
                if (controlesUI != null) mControlesUI = controlesUI;
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
		}
        protected virtual object GetControlByName(string name)
        {
            if (mControlesUI != null)
            {
                // Keys match regardless of case, so "CTRLFIRMA" finds "ctrlFirma"; when several
                // keys match, the first in dictionary order is returned.
                var resultado = from tbl in mControlesUI
                where tbl.Key.ToLower() == name.ToLower()
                select tbl.Value;
                if (resultado != null)
                {
                    if (resultado.Count() > 0)
                    {
                        return resultado.First();
                    }
                }
            }
            return null;
        }
        protected override void LimpiaControles()
        {
            try
            {
                try
                {
                    ToolPgbMensaje.Text = string.Empty;
                    ToolLblBitacoraName.Text = string.Empty;
                    // The bar runs from 0 to 10, and Progreso relies on that maximum.
                    PgbProgreso.Minimum = 0;
                    PgbProgreso.Maximum = 10;
                    PgbProgreso.Value = 0;
                    ToolPgbMensaje.Font = new System.Drawing.Font(ToolPgbMensaje.Font, System.Drawing.FontStyle.Regular);
                    ToolPgbMensaje.ForeColor = System.Drawing.Color.Black;
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }
        protected void InicializaWorker()
        {
            try
            {
                mWorker = new BackgroundWorker();
                // Both flags are needed, because without them ReportProgress and CancelAsync throw
                // InvalidOperationException.
                mWorker.WorkerReportsProgress = true;
                mWorker.WorkerSupportsCancellation = true;
                mWorker.DoWork += new DoWorkEventHandler(MainFirmaDocumentos);
                mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FirmaCompleted);
                mWorker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }
        public void IniciaWorkAsync()
        {
            // InicializaWorker must have run first, and a second call while the worker is still
            // busy throws InvalidOperationException.
            mWorker.RunWorkerAsync();
        }
        protected virtual void FirmaCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                try
                {
                    ToolPgbMensaje.Font = new System.Drawing.Font(ToolPgbMensaje.Font, System.Drawing.FontStyle.Bold);
                    ToolPgbMensaje.ForeColor = System.Drawing.Color.Black;
                }
                catch
                {
                }

                // The message is chosen in this order: cancellation, then an exception from the
                // worker, then errors counted in the log, and only then success in green.
                if (e.Cancelled || Cancelado)
                {
                    ToolPgbMensaje.Text = "Operación cancelada por el usuario";
                    ToolPgbMensaje.ForeColor = System.Drawing.Color.Blue;
                    PgbProgreso.Value = 0;
                }
                else
                {
                    if (e.Error != null)
                    {
                        ToolPgbMensaje.Text = "Error " + e.Error.ToString();
                        ToolPgbMensaje.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        if (mBitacora.NumErrores > 0)
                        {
                            ToolPgbMensaje.Text = string.Format("Operación terminada con {0} Error(es)", mBitacora.NumErrores.ToString());
                            ToolPgbMensaje.ForeColor = System.Drawing.Color.Red;
                        }
                        else
                        {
                            ToolPgbMensaje.Text = "Operación terminada Satisfactoriamente";
                            ToolPgbMensaje.ForeColor = System.Drawing.Color.Green;
                        }
                    }
                }
                // Passing false restores the sign button and may prompt to clear the inputs.
                ConfiguraUI(false);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
            finally
            {
                // The worker is disposed after every run, whatever the result.
                mWorker.Dispose();
            }
        }
        protected override void GeneraBitacoraFin()
        {
            try
            {
                base.GeneraBitacoraFin();
                mWorker.Dispose();
                // This can run on the worker thread, so label changes go through
                // CambiaBarraEstado.
                CambiaBarraEstado(() => ToolLblBitacoraName.Visible = true);
                try
                {
                    CambiaBarraEstado(() => ToolLblBitacoraName.ForeColor = System.Drawing.Color.Blue);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }
        protected void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Progreso(e.ProgressPercentage);
            // When the log names a current step, that step replaces the status text.
            if (!string.IsNullOrEmpty(mBitacora.Proceso))
            {
                ToolPgbMensaje.Text = mBitacora.Proceso;
            }
        }
        protected virtual void Progreso(int iAvanze)
        {
            int iMaxStaus = 1;
            // A report of 0 still moves the bar one step.
            if (iAvanze != 0) iMaxStaus = iAvanze;

            // The value is capped at the maximum: at 8, a step of 3 would give 11, so the bar is
            // set to 10 instead.
            if (!(PgbProgreso.Value + iMaxStaus > 10))
                PgbProgreso.Value = PgbProgreso.Value + iMaxStaus;
            else
                PgbProgreso.Value = 10;
        }
        protected override bool ValidarArchivosEntrada()
        {
            bool bValida = base.ValidarArchivosEntrada();
            if (bValida)
            {
                // A successful check counts as the first step of progress.
                mWorker.ReportProgress(1);
            }
            return bValida;
        }
        protected override void ReportaAvance(int iAvance)
        {
            mWorker.ReportProgress(iAvance);
        }
        protected virtual void SetText(TextBox txt, string texto)
        {
            if (txt != null)
                txt.Text = texto;
        }
        protected virtual void InhabilitaBoton(Button btn, Button btnSalir, bool Estatus)
        {
            // The two buttons always get opposite states: a run starts with sign disabled and exit
            // enabled, and it ends with the reverse.
            btn.Enabled = Estatus;
            btnSalir.Enabled = !Estatus;
        }
        protected virtual void ConfiguraUI(bool iniciOperacion)
        {
            Button btnFirma, btnSalir;
            var controlFirma = GetControlByName("ctrlFirma");
            var controlSalir = GetControlByName("ctrlSalir");
            if (controlFirma != null && controlSalir != null)
            {
                btnFirma = (Button)controlFirma;
                btnSalir = (Button)controlSalir;
                // ConfiguraUI(true) is called from DoWork on the worker thread, so the buttons
                // must be changed through the form's Invoke.
                if (btnFirma.InvokeRequired)
                {
                    DelInhabilitaBoton dI = new DelInhabilitaBoton(InhabilitaBoton);
                    var objFrm = (Form)GetControlByName("frmMain");
                    objFrm.Invoke(dI, new object[] { btnFirma, btnSalir, !iniciOperacion });

                }
                else
                {
                    InhabilitaBoton(btnFirma, btnSalir, !iniciOperacion);
                }
            }
            if (!iniciOperacion)
            {
                // The input boxes are cleared only when the user declines to sign another
                // document.
                if (ConfirmaSigFirma() == 0)
                {
                    var cVacio = string.Empty;
                    var controles = new List<TextBox>();
                    controles.Add((TextBox)GetControlByName("txtDocs"));
                    controles.Add((TextBox)GetControlByName("txtOut"));
                    controles.Add((TextBox)GetControlByName("txtCer"));
                    controles.Add((TextBox)GetControlByName("txtKey"));
                    controles.Add((TextBox)GetControlByName("txtClave"));
                    controles.Add((TextBox)GetControlByName("txtUbicacion"));

                    foreach (var item in controles)
                    {
                        if (item.InvokeRequired)
                        {
                            DelSetText seT = new DelSetText(SetText);
                            var objFrm = (Form)GetControlByName("frmMain");
                            // When marshalled, every box, txtUbicacion included, is set to empty.
                            objFrm.Invoke(seT, new object[] { item, cVacio });
                        }
                        else
                        {
                            if (item.Name == "txtRazon")
                            {
                                SetText(item, System.Configuration.ConfigurationManager.AppSettings["defaultRazon"].ToString());
                            }
                            if (item.Name == "txtUbicacion")
                            {
                                // On the UI thread, txtUbicacion is refilled from the
                                // ultimaUbicacion app setting and the other boxes are emptied.
                                SetText(item, System.Configuration.ConfigurationManager.AppSettings["ultimaUbicacion"].ToString());
                            }
                            else
                            {
                                SetText(item, cVacio);
                            }
                        }
                    }
                }
            }
        }
        protected override int ConfirmaSigFirma()
        {
            // Returns 1 for Yes and 0 otherwise; ConfiguraUI clears the inputs only on 0.
            var r = MessageBox.Show("¿Desea firmar otro documento?", "Firma", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
                return 1;
            else
                return 0;
        }
        protected virtual void MainFirmaDocumentos(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread, so ConfiguraUI has to marshal its button changes.
            ConfiguraUI(true);
            base.MainFirmaDocumentos();
        }
        /// <summary>
        /// Status-strip changes made from the worker thread go through the form's Invoke, as
        /// ConfiguraUI does for the buttons; both labels belong to the same StatusStrip.
        /// </summary>
        protected virtual void CambiaBarraEstado(MethodInvoker cambio)
        {
            if (ToolPgbMensaje.Owner.InvokeRequired)
                ((Form)GetControlByName("frmMain")).Invoke(cambio);
            else
                cambio();
        }
        protected override void ShowNameBitacora()
        {
            CambiaBarraEstado(() => ToolLblBitacoraName.Text = "Bitácora de "+System.IO.Path.GetFileName(FileOutPut));
        }
        protected override void ShowInfoFirmaActual(CDocsSign documento)
        {
            CambiaBarraEstado(() => ToolPgbMensaje.Text = string.Format("Firmando {0} ...",documento.Nombre));
        }
        protected override void ShowInfoActual(string mensaje)
        {
            CambiaBarraEstado(() => ToolPgbMensaje.Text = mensaje);
        }
        protected override void ShowError(string mensaje)
        {
            // The dialog title comes from the inherited Error value.
            MessageBox.Show(mensaje,Error,MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        protected override void ShowInformacion(string mensaje, string title)
        {
            MessageBox.Show(mensaje,title,MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        protected override void ErrorFatal(Exception errorFatal)
        {
            MessageBox.Show(string.Format("No fue posible generar la bitácora[{0}]",errorFatal.Message),Error,MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        public void CancelaAccion()
        {
            try
            {
                // Only requests cancellation: a loop such as ClienteMultiple's stops at its next
                // check of CancellationPending, and any error from the request is ignored.
                mWorker.CancelAsync();
            }
            catch
            {
            }
        }
        public override void ShowBitacora(string nameBitacora)
        {
            // The path is quoted so explorer.exe receives a name containing spaces as one
            // argument; a null or empty name does nothing.
            if (!string.IsNullOrEmpty(nameBitacora))
                System.Diagnostics.Process.Start("explorer.exe", "\"" + nameBitacora + "\"");
        }
        public virtual void ShowBitacora()
        {
            ShowBitacora(mNameBitacora);
        }
        public override void SaveBitacora(string origen, string destino)
        {
            // File.Move throws if destino already exists. The base call then gets an empty origin,
            // because the file has already been moved.
            System.IO.File.Move(origen, destino);
            base.SaveBitacora(string.Empty, destino);
        }
    }
}
