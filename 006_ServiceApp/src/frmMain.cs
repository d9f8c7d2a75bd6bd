/*
 * A Windows Forms window that gathers what a signature run needs, builds a client of one of three
 * kinds chosen by the radio buttons, fills it from the text boxes and starts its asynchronous
 * work. Every client kind gets the mControles dictionary built once in the constructor, plus the
 * status-strip items passed to its constructor. The last started client stays in mCliente, so
 * Detener, the log button and the export and not-signed menus act on it, and do nothing before the
 * first run. Actions that can fail go through Ejecuta, which turns exceptions into a message box.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using ServiceApp.Windows;

namespace ServiceApp
{
    public partial class frmMain : Form
    {
        // Controls the clients look up by name (ServiceCriptoWindows.ConfiguraUI).
        private Dictionary<string, object> mControles;
        // Client of the last signature: a new one per run, since its worker is disposed after each run.
        private ServiceCriptoWindows mCliente;

        public frmMain()
        {
            InitializeComponent();
            // Keys are lookup names, not field names: btnFirmar is filed as ctrlFirma and
            // btnDetener as ctrlSalir. A key has to match the name the clients ask for, whatever
            // the control is called.
            mControles = new Dictionary<string, object>
            {
                { "frmMain", this },
                { "ctrlFirma", btnFirmar },
                { "ctrlSalir", btnDetener },
                { "txtDocs", txtDocs },
                { "txtOut", txtOut },
                { "txtCer", txtCer },
                { "txtKey", txtKey },
                { "txtClave", txtClave },
                { "txtRazon", txtRazon },
                { "txtUbicacion", txtUbicacion }
            };
            // A key missing from the app settings gives null, which the TextBox shows as empty
            // text.
            txtRazon.Text = ConfigurationManager.AppSettings["defaultRazon"];
            txtUbicacion.Text = ConfigurationManager.AppSettings["ultimaUbicacion"];
            toolTip.SetToolTip(btnDocs, ServiceCripto.Buscar);
            toolTip.SetToolTip(btnOut, ServiceCripto.DirDestino);
            toolTip.SetToolTip(btnCer, ServiceCripto.CerDigital);
            toolTip.SetToolTip(btnKey, ServiceCripto.Llave);
            toolTip.SetToolTip(txtClave, ServiceCripto.ClaveLlave);
            toolTip.SetToolTip(btnFirmar, ServiceCripto.Firma);
            toolTip.SetToolTip(btnDetener, ServiceCripto.DetenerFirma);
        }

        /// <summary>
        /// Runs an action of the window and shows any error in a message box instead of letting it
        /// reach the message loop.
        /// </summary>
        private void Ejecuta(Action accion)
        {
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(ServiceCripto.ErrorCliente, ex.Message), ServiceCripto.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnFirmar_Click(object sender, EventArgs e)
        {
            // All reads happen before mCliente is assigned. A missing or unreadable file makes
            // File.ReadAllBytes throw, Ejecuta shows the message, and the previous client stays
            // current for Detener and the log menus.
            Ejecuta(() =>
            {
                ServiceCriptoWindows cliente;
                if (rbMultiple.Checked)
                {
                    var documentos = BuscaDocumentos();
                    // Null means BuscaDocumentos has already shown why. This return leaves only
                    // the lambda, so nothing is started and mCliente is unchanged.
                    if (documentos == null) return;
                    // Only this kind also receives tsmNoFirmados, the menu item whose click later
                    // shows NameFilesNoSing.
                    var multiple = new ClienteMultiple(tsbBitacora, tslMensaje, tspProgreso, tsmNoFirmados, mControles);
                    multiple.SetFilesSign(txtOut.Text, documentos);
                    cliente = multiple;
                }
                else
                {
                    if (rbZip.Checked)
                        cliente = new ClienteZip(tsbBitacora, tslMensaje, tspProgreso, mControles);
                    else
                        cliente = new ClienteJalmetro(tsbBitacora, tslMensaje, tspProgreso, mControles);
                    // Single modes read the one document here, before the certificate and key, so
                    // a bad document path is the first error reported.
                    cliente.AddFileToSign(txtDocs.Text, File.ReadAllBytes(txtDocs.Text));
                }
                cliente.Certificado = File.ReadAllBytes(txtCer.Text);
                cliente.LlavePrivadaFile = File.ReadAllBytes(txtKey.Text);
                cliente.LlavePrivada = txtClave.Text;
                cliente.NombreCertificado = txtCer.Text;
                // txtOut is a folder in Múltiple, already given to SetFilesSign, and a file path
                // in the other modes. It is set on every kind anyway.
                cliente.FileOutPut = txtOut.Text;
                cliente.Razon = txtRazon.Text;
                cliente.Ubicacion = txtUbicacion.Text;
                cliente.TimeStamp = chkTimeStamp.Checked;
                mCliente = cliente;
                mCliente.IniciaWorkAsync();
            });
        }

        /// <summary>
        /// Múltiple: the source folder must exist and hold documents, the destination must exist
        /// and be empty; returns null (after saying why) otherwise.
        /// </summary>
        private List<CDocsSign> BuscaDocumentos()
        {
            string mensaje = null;
            List<CDocsSign> documentos = null;
            // Checks run in order, and the first failure decides the message. With both folders
            // missing, only DirOrigenIncorrecto is shown.
            if (!Directory.Exists(txtDocs.Text))
                mensaje = ServiceCripto.DirOrigenIncorrecto;
            else if (!Directory.Exists(txtOut.Text))
                mensaje = ServiceCripto.DirDestinoIncorrecto;
            else if (Directory.GetFileSystemEntries(txtOut.Text).Length > 0)
                mensaje = string.Format(ServiceCripto.NoEmptyDir, txtOut.Text);
            else
            {
                documentos = ServiceCripto.FindAllFiles(txtDocs.Text, ServiceCripto.Extenciones.Split(','));
                if (documentos.Count == 0)
                    mensaje = string.Format(ServiceCripto.EmptyDir, txtDocs.Text);
            }
            // mensaje stays null only when every check passed and at least one document was found.
            if (mensaje == null) return documentos;
            MessageBox.Show(mensaje, ServiceCripto.Error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        private void btnDetener_Click(object sender, EventArgs e)
        {
            // Before the first run this does nothing. Afterwards it cancels the last client,
            // whether or not that client is still working.
            if (mCliente != null) mCliente.CancelaAccion();
        }

        private void btnDocs_Click(object sender, EventArgs e)
        {
            // The mode is read at click time: Múltiple asks for a folder and the other modes for a
            // file. Text chosen under one mode is kept after switching.
            if (rbMultiple.Checked)
                ElegirCarpeta(txtDocs, ServiceCripto.Buscar);
            else
                ElegirArchivo(txtDocs, ServiceCripto.DocumentosExtenciones);
        }

        private void btnOut_Click(object sender, EventArgs e)
        {
            if (rbMultiple.Checked)
            {
                ElegirCarpeta(txtOut, ServiceCripto.DirDestino);
                return;
            }
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = ServiceCripto.GuardarArchivo;
                // The filter follows the Zip or Jalmetro choice, matching the client that
                // btnFirmar_Click builds for that mode.
                dlg.Filter = rbZip.Checked ? ServiceCripto.ZipExtencion : ServiceCripto.JalmetroExtencion;
                if (dlg.ShowDialog(this) == DialogResult.OK) txtOut.Text = dlg.FileName;
            }
        }

        private void btnCer_Click(object sender, EventArgs e)
        {
            ElegirArchivo(txtCer, ServiceCripto.ExtencionCertificado);
        }

        private void btnKey_Click(object sender, EventArgs e)
        {
            ElegirArchivo(txtKey, ServiceCripto.ExtencionKeyFile);
        }

        private void ElegirArchivo(TextBox txt, string filtro)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = ServiceCripto.ElegirArchivo;
                dlg.Filter = filtro;
                // Cancelling any of these dialogs leaves the text box as it was.
                if (dlg.ShowDialog(this) == DialogResult.OK) txt.Text = dlg.FileName;
            }
        }

        private void ElegirCarpeta(TextBox txt, string descripcion)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = descripcion;
                if (dlg.ShowDialog(this) == DialogResult.OK) txt.Text = dlg.SelectedPath;
            }
        }

        private void tsbBitacora_ButtonClick(object sender, EventArgs e)
        {
            Ejecuta(() => { if (mCliente != null) mCliente.ShowBitacora(); });
        }

        private void tsmExportarBitacora_Click(object sender, EventArgs e)
        {
            if (mCliente == null) return;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = ServiceCripto.GuardarArchivo;
                dlg.Filter = ServiceCripto.InformeExtenciones;
                // Ejecuta runs the lambda at once, inside the using block, so dlg.FileName is
                // still the chosen name. Only a failure while saving is reported.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Ejecuta(() => mCliente.SaveBitacora(dlg.FileName));
            }
        }

        private void tsmNoFirmados_Click(object sender, EventArgs e)
        {
            // The not-signed list exists only on ClienteMultiple. For the other kinds, or before
            // any run, the click does nothing.
            var multiple = mCliente as ClienteMultiple;
            if (multiple != null) Ejecuta(() => multiple.ShowBitacora(multiple.NameFilesNoSing));
        }

        private void lnkVerificar_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // As ServiceCripto.Version does, a client without controls when the last one is not Jalmetro.
            var jalmetro = mCliente as ClienteJalmetro ?? new ClienteJalmetro(null, null, null, null);
            jalmetro.ShowEnlaceJalmetroViewer();
        }

        private void btnVersion_Click(object sender, EventArgs e)
        {
            ServiceCripto.Version();
        }
    }
}
