using System;
namespace InstaladorCertificados
{
    partial class frmInstalarCertificados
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmInstalarCertificados));
            this.picMenuJALMETRO = new System.Windows.Forms.PictureBox();
            this.txtInstalarCertificados = new System.Windows.Forms.Button();
            this.btnSalir = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picMenuJALMETRO)).BeginInit();
            this.SuspendLayout();
            // 
            // picMenuJALMETRO
            // 
            this.picMenuJALMETRO.Image = ((System.Drawing.Image)(resources.GetObject("picMenuJALMETRO.Image")));
            this.picMenuJALMETRO.Location = new System.Drawing.Point(0, -41);
            this.picMenuJALMETRO.Name = "picMenuJALMETRO";
            this.picMenuJALMETRO.Size = new System.Drawing.Size(455, 127);
            this.picMenuJALMETRO.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picMenuJALMETRO.TabIndex = 38;
            this.picMenuJALMETRO.TabStop = false;
            // 
            // txtInstalarCertificados
            // 
            this.txtInstalarCertificados.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtInstalarCertificados.Location = new System.Drawing.Point(63, 60);
            this.txtInstalarCertificados.Name = "txtInstalarCertificados";
            this.txtInstalarCertificados.Size = new System.Drawing.Size(138, 32);
            this.txtInstalarCertificados.TabIndex = 45;
            this.txtInstalarCertificados.Text = "Instalar Certificados";
            this.txtInstalarCertificados.UseVisualStyleBackColor = true;
            this.txtInstalarCertificados.Click += new System.EventHandler(this.txtInstalarCertificados_Click);
            // 
            // btnSalir
            // 
            this.btnSalir.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSalir.Location = new System.Drawing.Point(250, 61);
            this.btnSalir.Name = "btnSalir";
            this.btnSalir.Size = new System.Drawing.Size(138, 32);
            this.btnSalir.TabIndex = 46;
            this.btnSalir.Text = "Salir";
            this.btnSalir.UseVisualStyleBackColor = true;
            this.btnSalir.Click += new System.EventHandler(this.btnSalir_Click);
            // 
            // frmInstalarCertificados
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(455, 105);
            this.Controls.Add(this.btnSalir);
            this.Controls.Add(this.txtInstalarCertificados);
            this.Controls.Add(this.picMenuJALMETRO);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmInstalarCertificados";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Instalador Certificados";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmInstalarCertificados_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.picMenuJALMETRO)).EndInit();
            this.ResumeLayout(false);

        }



        #endregion

        private System.Windows.Forms.PictureBox picMenuJALMETRO;
        private System.Windows.Forms.Button txtInstalarCertificados;
        private System.Windows.Forms.Button btnSalir;

    }
}
