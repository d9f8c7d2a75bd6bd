/*
 * Downloads the published certificate list, fetches any missing certificates through Certificados
 * and DCertificados, and installs the stored ones into the LocalMachine certificate stores. The
 * click handler runs a root pass and then a non-root pass, and re-reads and registers the stored
 * certificates after each pass. Success needs both passes to report no missing certificates.
 * Closing the form by any route ends the application.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Serialization;
using FirmaDocumento;

namespace InstaladorCertificados
{
    public partial class frmInstalarCertificados : Form
    {
        /// <summary>
        /// Collects the names from each downloaded list; it is never cleared, so every click
        /// appends them again.
        /// </summary>
        List<string> AllOnlineCertificados = new List<string>();     

        public frmInstalarCertificados()
        {
            InitializeComponent();            
        }
      
        private void txtInstalarCertificados_Click(object sender, EventArgs e)
        {
            Boolean mEstatus = false;
            // This parse runs outside the try, so the handler's catch does not cover a failure
            // here.
            Certificados mAllCertificados = Certificados.Parse(Certificados.GetCertificados());
            try
            {
                // The two pass results are combined with &=, so if either pass fails the error
                // message is shown.
                mEstatus = RevisaCertificadosOnLine(true, "http://diariooficial.gob.mx/certificadosSAT/lista.txt", null);
                // Re-parsing after each pass picks up the certificates that pass just saved, so
                // they are the ones registered.
                mAllCertificados = Certificados.Parse(Certificados.GetCertificados());
                RegistraCertificados(mAllCertificados);
                mEstatus &= RevisaCertificadosOnLine(false, "http://diariooficial.gob.mx/certificadosSAT/lista.txt", null);
                mAllCertificados = Certificados.Parse(Certificados.GetCertificados());
                RegistraCertificados(mAllCertificados);

                if (mEstatus)
                {
                    // Parse can return null (see the ?? fallback in RevisaCertificadosOnLine), so
                    // it is tried once more before the final registration.
                    if (mAllCertificados == null)
                    {
                        mAllCertificados = Certificados.Parse(Certificados.GetCertificados());
                    }

                    RegistraCertificados(mAllCertificados);

                    MessageBox.Show(string.Format("Sus Certificados han sido instalados correctamente"));
                }
                else
                {
                    MessageBox.Show("Ocurrió un error al descargar los certificados, verifique su conexión a Internet e intente de nuevo","Mensaje",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
                
            }            
            catch
            {
                // Any exception escaping the try, including a failure to open a LocalMachine store
                // for writing, is reported as a permissions problem.
                MessageBox.Show("Error de permisos, ejecute la aplicación como administrador pulsando a la vez las teclas Ctrl + Shift + el botón secundario del Mouse.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Returns true only when RevisaCertificadosFaltantes returns an empty list. Any exception
        /// makes it return false.
        /// </summary>
        private bool RevisaCertificadosOnLine(bool isRoot, string url, InformaDescargaCertificado infoDescargaCertificado)
        {
            bool mExito = false;
            try
            {
                Certificados mAllCertificados = Certificados.Parse(Certificados.GetCertificados()) ?? new Certificados();
                DCertificados mDescargaCertificados = new DCertificados();
                List<string> mListCertificados = mDescargaCertificados.GetListFiles(url, !isRoot);
                // Builds the download base from the list URL. For example,
                // ".../certificadosSAT/lista.txt" becomes ".../certificadosSAT/Root/" when isRoot
                // is false and ".../certificadosSAT/" when it is true.
                if (!isRoot)
                    url = url.Replace("lista.txt", "Root/");
                else
                    url = url.Replace("lista.txt", "");
                AllOnlineCertificados.AddRange(mListCertificados);
                List<string> mCertificadosFaltantes = mAllCertificados.RevisaCertificadosFaltantes(isRoot, mListCertificados, url, infoDescargaCertificado);
                // The relative path resolves against the current working directory.
                mAllCertificados.Save("Certificados\\xCertificados.xml");
                mExito = mCertificadosFaltantes.Count == 0;
            }
            catch (Exception)
            {
                mExito = false;                
            }

            return mExito;
        }

        /// <summary>
        /// Root entries go to AuthRoot and the others to CertificateAuthority, both under
        /// LocalMachine, which needs write access. A null collection installs nothing.
        /// </summary>
        private void RegistraCertificados(Certificados mAllCertificados)
        {
            List<Certificado> mListRoot = new List<Certificado>();
            List<Certificado> mListCertificados = new List<Certificado>();

            if (mAllCertificados != null)
            {
                mListRoot = mAllCertificados.GetRoot();
                mListCertificados = mAllCertificados.GetList();

                X509Store rootStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                X509Store certStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);

                rootStore.Open(OpenFlags.ReadWrite);
                certStore.Open(OpenFlags.ReadWrite);

                if (mListRoot.Count > 0)
                {
                    foreach (Certificado cert in mListRoot)
                    {
                        // Entries whose ToByte returns null are skipped.
                        byte[] buf = cert.ToByte();
                        if (buf != null)
                        {
                            // The raw bytes are wrapped as an X509Certificate2 because
                            // X509Store.Add takes that type.
                            X509Certificate cert2 = new X509Certificate(buf);
                            X509Certificate2 c509 = new X509Certificate2(cert2);
                            rootStore.Add(c509);
                        }
                    }

                }

                if (mListCertificados.Count > 0)
                {
                    foreach (Certificado cert in mListCertificados)
                    {
                        byte[] buf = cert.ToByte();
                        if (buf != null)
                        {
                            X509Certificate cert2 = new X509Certificate(buf);
                            X509Certificate2 c509 = new X509Certificate2(cert2);
                            certStore.Add(c509);
                        }
                    }

                } 

            }

        }

        private void btnSalir_Click(object sender, EventArgs e)
        {
            Close();
            Application.Exit();
        }

        private void frmInstalarCertificados_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit raises FormClosing with ApplicationExitCall, so this check stops
            // the handler from calling Exit again during that shutdown.
            if (e.CloseReason != CloseReason.ApplicationExitCall) Application.Exit();
        }      

      
    }
}
