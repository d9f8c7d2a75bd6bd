namespace ServiceApp
{
    partial class frmMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.grpTipoFirma = new System.Windows.Forms.GroupBox();
            this.rbJalmetro = new System.Windows.Forms.RadioButton();
            this.rbZip = new System.Windows.Forms.RadioButton();
            this.rbMultiple = new System.Windows.Forms.RadioButton();
            this.lblDocs = new System.Windows.Forms.Label();
            this.txtDocs = new System.Windows.Forms.TextBox();
            this.btnDocs = new System.Windows.Forms.Button();
            this.lblOut = new System.Windows.Forms.Label();
            this.txtOut = new System.Windows.Forms.TextBox();
            this.btnOut = new System.Windows.Forms.Button();
            this.lblCer = new System.Windows.Forms.Label();
            this.txtCer = new System.Windows.Forms.TextBox();
            this.btnCer = new System.Windows.Forms.Button();
            this.lblKey = new System.Windows.Forms.Label();
            this.txtKey = new System.Windows.Forms.TextBox();
            this.btnKey = new System.Windows.Forms.Button();
            this.lblClave = new System.Windows.Forms.Label();
            this.txtClave = new System.Windows.Forms.TextBox();
            this.lblRazon = new System.Windows.Forms.Label();
            this.txtRazon = new System.Windows.Forms.TextBox();
            this.lblUbicacion = new System.Windows.Forms.Label();
            this.txtUbicacion = new System.Windows.Forms.TextBox();
            this.chkTimeStamp = new System.Windows.Forms.CheckBox();
            this.lnkVerificar = new System.Windows.Forms.LinkLabel();
            this.btnVersion = new System.Windows.Forms.Button();
            this.btnFirmar = new System.Windows.Forms.Button();
            this.btnDetener = new System.Windows.Forms.Button();
            this.stsEstado = new System.Windows.Forms.StatusStrip();
            this.tsbBitacora = new System.Windows.Forms.ToolStripSplitButton();
            this.tsmExportarBitacora = new System.Windows.Forms.ToolStripMenuItem();
            this.tslMensaje = new System.Windows.Forms.ToolStripStatusLabel();
            this.tspProgreso = new System.Windows.Forms.ToolStripProgressBar();
            this.tsmNoFirmados = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.grpTipoFirma.SuspendLayout();
            this.stsEstado.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpTipoFirma
            // 
            this.grpTipoFirma.Controls.Add(this.rbJalmetro);
            this.grpTipoFirma.Controls.Add(this.rbZip);
            this.grpTipoFirma.Controls.Add(this.rbMultiple);
            this.grpTipoFirma.Location = new System.Drawing.Point(12, 9);
            this.grpTipoFirma.Name = "grpTipoFirma";
            this.grpTipoFirma.Size = new System.Drawing.Size(520, 45);
            this.grpTipoFirma.TabStop = false;
            this.grpTipoFirma.Text = "Tipo de firma";
            // 
            // rbJalmetro
            // 
            this.rbJalmetro.AutoSize = true;
            this.rbJalmetro.Checked = true;
            this.rbJalmetro.Location = new System.Drawing.Point(15, 18);
            this.rbJalmetro.Name = "rbJalmetro";
            this.rbJalmetro.Size = new System.Drawing.Size(65, 17);
            this.rbJalmetro.Text = "Jalmetro";
            // 
            // rbZip
            // 
            this.rbZip.AutoSize = true;
            this.rbZip.Location = new System.Drawing.Point(130, 18);
            this.rbZip.Name = "rbZip";
            this.rbZip.Size = new System.Drawing.Size(40, 17);
            this.rbZip.Text = "Zip";
            // 
            // rbMultiple
            // 
            this.rbMultiple.AutoSize = true;
            this.rbMultiple.Location = new System.Drawing.Point(230, 18);
            this.rbMultiple.Name = "rbMultiple";
            this.rbMultiple.Size = new System.Drawing.Size(62, 17);
            this.rbMultiple.Text = "Múltiple";
            // 
            // lblDocs
            // 
            this.lblDocs.AutoSize = true;
            this.lblDocs.Location = new System.Drawing.Point(12, 69);
            this.lblDocs.Name = "lblDocs";
            this.lblDocs.Text = "Documento / carpeta origen:";
            // 
            // txtDocs
            // 
            this.txtDocs.Location = new System.Drawing.Point(170, 66);
            this.txtDocs.Name = "txtDocs";
            this.txtDocs.Size = new System.Drawing.Size(285, 20);
            // 
            // btnDocs
            // 
            this.btnDocs.Location = new System.Drawing.Point(461, 64);
            this.btnDocs.Name = "btnDocs";
            this.btnDocs.Size = new System.Drawing.Size(71, 23);
            this.btnDocs.Text = "Buscar...";
            this.btnDocs.Click += new System.EventHandler(this.btnDocs_Click);
            // 
            // lblOut
            // 
            this.lblOut.AutoSize = true;
            this.lblOut.Location = new System.Drawing.Point(12, 98);
            this.lblOut.Name = "lblOut";
            this.lblOut.Text = "Archivo / carpeta destino:";
            // 
            // txtOut
            // 
            this.txtOut.Location = new System.Drawing.Point(170, 95);
            this.txtOut.Name = "txtOut";
            this.txtOut.Size = new System.Drawing.Size(285, 20);
            // 
            // btnOut
            // 
            this.btnOut.Location = new System.Drawing.Point(461, 93);
            this.btnOut.Name = "btnOut";
            this.btnOut.Size = new System.Drawing.Size(71, 23);
            this.btnOut.Text = "Buscar...";
            this.btnOut.Click += new System.EventHandler(this.btnOut_Click);
            // 
            // lblCer
            // 
            this.lblCer.AutoSize = true;
            this.lblCer.Location = new System.Drawing.Point(12, 127);
            this.lblCer.Name = "lblCer";
            this.lblCer.Text = "Certificado (.cer):";
            // 
            // txtCer
            // 
            this.txtCer.Location = new System.Drawing.Point(170, 124);
            this.txtCer.Name = "txtCer";
            this.txtCer.Size = new System.Drawing.Size(285, 20);
            // 
            // btnCer
            // 
            this.btnCer.Location = new System.Drawing.Point(461, 122);
            this.btnCer.Name = "btnCer";
            this.btnCer.Size = new System.Drawing.Size(71, 23);
            this.btnCer.Text = "Buscar...";
            this.btnCer.Click += new System.EventHandler(this.btnCer_Click);
            // 
            // lblKey
            // 
            this.lblKey.AutoSize = true;
            this.lblKey.Location = new System.Drawing.Point(12, 156);
            this.lblKey.Name = "lblKey";
            this.lblKey.Text = "Llave privada (.key):";
            // 
            // txtKey
            // 
            this.txtKey.Location = new System.Drawing.Point(170, 153);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(285, 20);
            // 
            // btnKey
            // 
            this.btnKey.Location = new System.Drawing.Point(461, 151);
            this.btnKey.Name = "btnKey";
            this.btnKey.Size = new System.Drawing.Size(71, 23);
            this.btnKey.Text = "Buscar...";
            this.btnKey.Click += new System.EventHandler(this.btnKey_Click);
            // 
            // lblClave
            // 
            this.lblClave.AutoSize = true;
            this.lblClave.Location = new System.Drawing.Point(12, 185);
            this.lblClave.Name = "lblClave";
            this.lblClave.Text = "Contraseña:";
            // 
            // txtClave
            // 
            this.txtClave.Location = new System.Drawing.Point(170, 182);
            this.txtClave.Name = "txtClave";
            this.txtClave.PasswordChar = '*';
            this.txtClave.Size = new System.Drawing.Size(285, 20);
            // 
            // lblRazon
            // 
            this.lblRazon.AutoSize = true;
            this.lblRazon.Location = new System.Drawing.Point(12, 214);
            this.lblRazon.Name = "lblRazon";
            this.lblRazon.Text = "Razón:";
            // 
            // txtRazon
            // 
            this.txtRazon.Location = new System.Drawing.Point(170, 211);
            this.txtRazon.Name = "txtRazon";
            this.txtRazon.Size = new System.Drawing.Size(362, 20);
            // 
            // lblUbicacion
            // 
            this.lblUbicacion.AutoSize = true;
            this.lblUbicacion.Location = new System.Drawing.Point(12, 243);
            this.lblUbicacion.Name = "lblUbicacion";
            this.lblUbicacion.Text = "Ubicación:";
            // 
            // txtUbicacion
            // 
            this.txtUbicacion.Location = new System.Drawing.Point(170, 240);
            this.txtUbicacion.Name = "txtUbicacion";
            this.txtUbicacion.Size = new System.Drawing.Size(362, 20);
            // 
            // chkTimeStamp
            // 
            this.chkTimeStamp.AutoSize = true;
            this.chkTimeStamp.Checked = true;
            this.chkTimeStamp.Location = new System.Drawing.Point(170, 268);
            this.chkTimeStamp.Name = "chkTimeStamp";
            this.chkTimeStamp.Size = new System.Drawing.Size(128, 17);
            this.chkTimeStamp.Text = "Sello de tiempo (TSA)";
            // 
            // lnkVerificar
            // 
            this.lnkVerificar.AutoSize = true;
            this.lnkVerificar.Location = new System.Drawing.Point(12, 300);
            this.lnkVerificar.Name = "lnkVerificar";
            this.lnkVerificar.TabStop = true;
            this.lnkVerificar.Text = "Verificar archivo .jalmetro";
            this.lnkVerificar.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkVerificar_LinkClicked);
            // 
            // btnVersion
            // 
            this.btnVersion.Location = new System.Drawing.Point(299, 295);
            this.btnVersion.Name = "btnVersion";
            this.btnVersion.Size = new System.Drawing.Size(75, 23);
            this.btnVersion.Text = "Versión";
            this.btnVersion.Click += new System.EventHandler(this.btnVersion_Click);
            // 
            // btnFirmar
            // 
            this.btnFirmar.Location = new System.Drawing.Point(380, 295);
            this.btnFirmar.Name = "btnFirmar";
            this.btnFirmar.Size = new System.Drawing.Size(75, 23);
            this.btnFirmar.Text = "Firmar";
            this.btnFirmar.Click += new System.EventHandler(this.btnFirmar_Click);
            // 
            // btnDetener
            // 
            this.btnDetener.Enabled = false;
            this.btnDetener.Location = new System.Drawing.Point(461, 295);
            this.btnDetener.Name = "btnDetener";
            this.btnDetener.Size = new System.Drawing.Size(71, 23);
            this.btnDetener.Text = "Detener";
            this.btnDetener.Click += new System.EventHandler(this.btnDetener_Click);
            // 
            // stsEstado
            // 
            this.stsEstado.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbBitacora,
            this.tslMensaje,
            this.tspProgreso,
            this.tsmNoFirmados});
            this.stsEstado.Name = "stsEstado";
            this.stsEstado.SizingGrip = false;
            // 
            // tsbBitacora
            // 
            this.tsbBitacora.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbBitacora.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmExportarBitacora});
            this.tsbBitacora.Name = "tsbBitacora";
            this.tsbBitacora.Text = "Bitácora";
            this.tsbBitacora.Visible = false;
            this.tsbBitacora.ButtonClick += new System.EventHandler(this.tsbBitacora_ButtonClick);
            // 
            // tsmExportarBitacora
            // 
            this.tsmExportarBitacora.Name = "tsmExportarBitacora";
            this.tsmExportarBitacora.Text = "Exportar bitácora...";
            this.tsmExportarBitacora.Click += new System.EventHandler(this.tsmExportarBitacora_Click);
            // 
            // tslMensaje
            // 
            this.tslMensaje.Name = "tslMensaje";
            this.tslMensaje.Spring = true;
            this.tslMensaje.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tspProgreso
            // 
            this.tspProgreso.Maximum = 10;
            this.tspProgreso.Name = "tspProgreso";
            // 
            // tsmNoFirmados
            // 
            this.tsmNoFirmados.Name = "tsmNoFirmados";
            this.tsmNoFirmados.Text = "No firmados";
            this.tsmNoFirmados.Visible = false;
            this.tsmNoFirmados.Click += new System.EventHandler(this.tsmNoFirmados_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(544, 353);
            this.Controls.Add(this.grpTipoFirma);
            this.Controls.Add(this.lblDocs);
            this.Controls.Add(this.txtDocs);
            this.Controls.Add(this.btnDocs);
            this.Controls.Add(this.lblOut);
            this.Controls.Add(this.txtOut);
            this.Controls.Add(this.btnOut);
            this.Controls.Add(this.lblCer);
            this.Controls.Add(this.txtCer);
            this.Controls.Add(this.btnCer);
            this.Controls.Add(this.lblKey);
            this.Controls.Add(this.txtKey);
            this.Controls.Add(this.btnKey);
            this.Controls.Add(this.lblClave);
            this.Controls.Add(this.txtClave);
            this.Controls.Add(this.lblRazon);
            this.Controls.Add(this.txtRazon);
            this.Controls.Add(this.lblUbicacion);
            this.Controls.Add(this.txtUbicacion);
            this.Controls.Add(this.chkTimeStamp);
            this.Controls.Add(this.lnkVerificar);
            this.Controls.Add(this.btnVersion);
            this.Controls.Add(this.btnFirmar);
            this.Controls.Add(this.btnDetener);
            this.Controls.Add(this.stsEstado);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Firma electrónica de documentos";
            this.grpTipoFirma.ResumeLayout(false);
            this.grpTipoFirma.PerformLayout();
            this.stsEstado.ResumeLayout(false);
            this.stsEstado.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox grpTipoFirma;
        private System.Windows.Forms.RadioButton rbJalmetro;
        private System.Windows.Forms.RadioButton rbZip;
        private System.Windows.Forms.RadioButton rbMultiple;
        private System.Windows.Forms.Label lblDocs;
        private System.Windows.Forms.TextBox txtDocs;
        private System.Windows.Forms.Button btnDocs;
        private System.Windows.Forms.Label lblOut;
        private System.Windows.Forms.TextBox txtOut;
        private System.Windows.Forms.Button btnOut;
        private System.Windows.Forms.Label lblCer;
        private System.Windows.Forms.TextBox txtCer;
        private System.Windows.Forms.Button btnCer;
        private System.Windows.Forms.Label lblKey;
        private System.Windows.Forms.TextBox txtKey;
        private System.Windows.Forms.Button btnKey;
        private System.Windows.Forms.Label lblClave;
        private System.Windows.Forms.TextBox txtClave;
        private System.Windows.Forms.Label lblRazon;
        private System.Windows.Forms.TextBox txtRazon;
        private System.Windows.Forms.Label lblUbicacion;
        private System.Windows.Forms.TextBox txtUbicacion;
        private System.Windows.Forms.CheckBox chkTimeStamp;
        private System.Windows.Forms.LinkLabel lnkVerificar;
        private System.Windows.Forms.Button btnVersion;
        private System.Windows.Forms.Button btnFirmar;
        private System.Windows.Forms.Button btnDetener;
        private System.Windows.Forms.StatusStrip stsEstado;
        private System.Windows.Forms.ToolStripSplitButton tsbBitacora;
        private System.Windows.Forms.ToolStripMenuItem tsmExportarBitacora;
        private System.Windows.Forms.ToolStripStatusLabel tslMensaje;
        private System.Windows.Forms.ToolStripProgressBar tspProgreso;
        private System.Windows.Forms.ToolStripMenuItem tsmNoFirmados;
        private System.Windows.Forms.ToolTip toolTip;
    }
}
