/*
 * Signs one or more documents with an e.firma certificate file, key file and password, running a
 * fixed chain of checks on a background worker before signing and packaging. The abstract class
 * holds the inputs as settable properties and shares one FirmaDocumento helper and one Bitacora
 * log between its steps, while subclasses supply all user-facing output and the zip step.
 * MainFirmaDocumentos is the entry point: it validates, checks the certificate, signs through
 * FirmaDocumentos and FirmarSimpleDocumento, then always reports collected messages and writes the
 * XML log. Static helpers scan a folder's top level by file extension.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using ServiceAppInterfases;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using DataLayer;
using ServiceApp.Windows;
using ToolsInterfases;
using Tools;

using Firmas;

namespace ServiceApp
{
    /// <summary>
    /// Abstract so that each front end decides how errors, progress, information and the log name
    /// are shown. Constructing an instance also empties the temporary folder, so files left there
    /// by an earlier run are deleted.
    /// </summary>
    public abstract class ServiceCripto : IServiceCripto
    {
        public const string VERSION = "Versión 0.1";

        public const string GuardarArchivo = "Guardar Archivo";
        /// <summary>
        /// Dialog filters use the "label|pattern" form, so this string yields one entry that shows
        /// only .jalmetro files.
        /// </summary>
        public const string JalmetroExtencion = "Jalmetro Files (*.jalmetro)|*.jalmetro";
        public const string ZipExtencion = "Zip Files (*.zip)|*.zip";
        /// <summary>
        /// Two filter entries, Word and PDF; the Word entry lists both extensions separated by a
        /// semicolon.
        /// </summary>
        public const string DocumentosExtenciones =
            "Word files|*.doc;*.docx;|Pdf files|*.pdf";
        public const string SimpleDocumento = "Solo es posible firmar un documento";

        public const string Buscar = "Seleccione el archivo que desea firmar.";
        public const string DirDestino =
            "Seleccione la carpeta donde se va a guardar el archivo .jalmetro que se genere al firmar el documento.";
        public const string CerDigital = @"Seleccione el Certificado Digital de la e.firma (archivo .cer).";
        public const string Llave = @"Seleccione la Llave Privada de la e.firma (archivo .key).";
        public const string ClaveLlave = @"Ingrese la contraseña de la e.firma.";
        public const string Firma = "Firmar documento.";
        public const string DetenerFirma = "Detiene el proceso de firma electrónica.";

        /// <summary>
        /// The {0} placeholder in this and the next message receives the directory path through
        /// string.Format.
        /// </summary>
        public const string EmptyDir = "El directorio {0} no contiene archivos";

        public const string NoEmptyDir =
            "El directorio {0} no puede contener archivos por favor seleccione un directorio vacío";

        public const string DirOrigenIncorrecto =
            "Favor de indicar un directorio origen valido";

        public const string DirDestinoIncorrecto =
            "Favor de indicar un directorio destino valido";

        /// <summary>
        /// Extensions are written without dots and in lower case, the same form FindAllFiles and
        /// FindExlude compare against, but those methods take a string array, so this text must be
        /// split on commas before being passed to them.
        /// </summary>
        public const string Extenciones = "doc,docx,pdf";

        public const string Espere = "Por favor espere...";

        public const string ElegirArchivo = "Elegir Archivo";
        public const string ExtencionCertificado = "Cert files (*.cer)|*.cer";
        public const string ExtencionKeyFile = "Key files (*.key)|*.key";
        /// <summary>
        /// {0} receives the client error text, and "\n" puts it on its own line.
        /// </summary>
        public const string ErrorCliente = "Ocurrió un error en el cliente \n {0}";
        public const string Error = "Error";
        public const string Informe = "Informe";
        public const string InformeExtenciones = "Informe (*.xml)|*.xml";

        /// <summary>
        /// Shared helper used by every step. Many steps report trouble by setting its Error flag
        /// rather than throwing, and MainFirmaDocumentos reads that flag to decide whether to sign.
        /// </summary>
        protected FirmaDocumento mFirmaDocumento;
        /// <summary>
        /// Event log handed to mFirmaDocumento in the constructor, so both write into the same log.
        /// Its Proceso text labels the current step, and its NumErrores count decides whether
        /// ShowListaMsg reports success.
        /// </summary>
        protected Bitacora mBitacora;
        /// <summary>
        /// Full path of the XML log written by GeneraBitacoraFin; SaveBitacora(string) reuses it,
        /// so it stays null until a run has finished.
        /// </summary>
        protected string mNameBitacora;

        /// <summary>
        /// Messages gathered during a run and shown together by ShowListaMsg. It is recreated at
        /// the start of MainFirmaDocumentos, so ShowListaMsg needs a run to have begun first.
        /// </summary>
        protected List<CMensajes> mMensajesToShow;
        protected Certificados mCertificados;
        /// <summary>
        /// Not created in this class; it must be assigned before MainFirmaDocumentos or
        /// ShowListaMsg runs, because both read CancellationPending without a null check.
        /// </summary>
        protected BackgroundWorker mWorker;

        /// <summary>
        /// Stored as int in CMensajes.mTipo; ShowListaMsg splits the collected messages into error
        /// and information groups by these values.
        /// </summary>
        protected enum mTipoMensajes
        {
            Error = 0,
            Informacion = 1
        }

        #region interfases
        public string NombreCertificado
        {
            get { return this.mNombreCertificado; }
            set { this.mNombreCertificado = value; }
        }
        private string mNombreCertificado;

        public string Razon
        {
            get { return this.mRazon; }
            set { this.mRazon = value; }
        }
        private string mRazon;

        public bool TimeStamp
        {
            get { return this.mTimeStamp; }
            set { this.mTimeStamp = value; }
        }
        private bool mTimeStamp;

        public string Ubicacion
        {
            get { return this.mUbicacion; }
            set { this.mUbicacion = value; }
        }
        private string mUbicacion;

        #endregion interfases

        public List<CDocsSign> Documentos
        {
            get { return this.mDocumentos; }
            set { this.mDocumentos = value; }
        }
        private List<CDocsSign> mDocumentos;

        public string FileOutPut
        {
            get { return this.mFileOutPut; }
            set { this.mFileOutPut = value; }
        }
        private string mFileOutPut;

        /// <summary>
        /// Raw bytes of the .cer file, passed to the validity, key, path, OCSP, root-registration
        /// and signing calls.
        /// </summary>
        public byte[] Certificado
        {
            get { return this.mCertificado; }
            set { this.mCertificado = value; }
        }
        private byte[] mCertificado;

        /// <summary>
        /// Raw bytes of the .key file, validated together with Certificado and passed to
        /// ValidaClavesRsa.
        /// </summary>
        public byte[] LlavePrivadaFile
        {
            get { return this.mLlavePrivadaFile; }
            set { this.mLlavePrivadaFile = value; }
        }
        private byte[] mLlavePrivadaFile;

        /// <summary>
        /// Holds the key password: ValidarArchivosEntrada rejects an empty value with a password
        /// message, and the value is passed with LlavePrivadaFile to ValidaClavesRsa and to
        /// signing.
        /// </summary>
        public string LlavePrivada
        {
            get { return this.mLlavePrivada; }
            set { this.mLlavePrivada = value; }
        }
        private string mLlavePrivada;

        /// <summary>
        /// Set to true in the finally block of MainFirmaDocumentos when a cancellation was pending;
        /// nothing in this class sets it back to false.
        /// </summary>
        protected bool Cancelado
        {
            get { return this.mCancelado; }
            set { this.mCancelado = value; }
        }
        private bool mCancelado;

        /// <summary>
        /// Order matters: the log exists before FirmaDocumento receives it, and RutaTemporal is set
        /// before the folder is created and emptied.
        /// </summary>
        public ServiceCripto()
        {
            Documentos = new List<CDocsSign>();
            mBitacora = new Bitacora();
            mFirmaDocumento = new FirmaDocumento(mBitacora);
            // The trailing backslash makes GetDirectoryName return the Temp folder itself rather
            // than its parent, so RutaTemporal ends in "...\Jalmetro\Temp" with no trailing separator.
            mFirmaDocumento.RutaTemporal = Path.GetDirectoryName(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Jalmetro\Temp\");

            // The folder must exist before ClearTempFiles lists its contents.
            Tools.Tools.CreaDirectorio(mBitacora, mFirmaDocumento.RutaTemporal);
            ClearTempFiles();
        }

        /// <summary>
        /// Deletes files at the top level of the temporary folder only; subfolders are left alone.
        /// The first failing delete ends the loop and is logged, so the files after it remain.
        /// </summary>
        protected virtual void ClearTempFiles()
        {
            try
            {
                // The appended backslash supplies the separator that RutaTemporal does not end
                // with.
                string[] directorio = Directory.GetFiles(@mFirmaDocumento.RutaTemporal + @"\");
                foreach (var entrada in directorio)
                {
                    File.Delete(entrada);
                }
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        protected abstract void ShowInfoFirmaActual(
            CDocsSign documento);

        /// <summary>
        /// Both overloads record the problem in the log and show nothing to the user; if logging
        /// itself throws, the subclass's ErrorFatal handles it.
        /// </summary>
        protected virtual void OnError(string errorInterno)
        {
            try
            {
                if (mBitacora != null)
                    mBitacora.AddEvento(errorInterno);
            }
            catch (Exception ex)
            {
                ErrorFatal(ex);
            }
        }

        protected virtual void OnError(Exception errorInterno)
        {
            try
            {
                if (mBitacora != null)
                    mBitacora.AddEvento(errorInterno);
            }
            catch (Exception ex)
            {
                ErrorFatal(ex);
            }
        }

        protected abstract void ShowInfoActual(string mensaje);

        protected abstract void ShowNameBitacora();

        protected abstract void ReportaAvance(int iAvance);

        protected abstract void GeneraZip();


        #region Validaciones

        /// <summary>
        /// Checks run in order and stop at the first failure, which shows one message. Certificate
        /// and key file problems are reported through mFirmaDocumento.Error instead of ShowError,
        /// and this relies on that flag having been cleared beforehand, as MainFirmaDocumentos
        /// does.
        /// </summary>
        protected virtual bool ValidarArchivosEntrada()
        {
            // A null list and an empty list produce the same message.
            if (Documentos == null)
            {
                ShowError("No se seleccionaron documentos para firmar");
                return false;
            }
            else if (Documentos.Count <= 0)
            {
                ShowError("No se seleccionaron documentos para firmar");
                return false;
            }

            if (String.IsNullOrEmpty(LlavePrivada))
            {
                ShowError("La contraseña no puede estar vacía");
                return false;
            }

            // Both files are checked before the flag is read, so a problem in either one fails
            // validation.
            mFirmaDocumento.ValidaArchivo(Certificado);
            mFirmaDocumento.ValidaArchivo(LlavePrivadaFile);
            if (mFirmaDocumento.Error)
                return false;

            return true;
        }
        #endregion Validaciones


        protected abstract void ShowError(string mensaje);

        #region Public Methods

        /// <summary>
        /// Appends without checking for duplicates, so adding the same path twice signs it twice.
        /// The name comes from the path: "C:\docs\acta.pdf" gives "acta.pdf".
        /// </summary>
        public void AddFileToSign(string file, byte[] contenido)
        {
            Documentos.Add(
                new CDocsSign()
                {
                    Ruta = file,
                    Nombre = Path.GetFileName(file),
                    Contenido = contenido
                });
        }


        /// <summary>
        /// Runs the same online certificate check twice, first with true and then with false,
        /// against the same list, passing ShowInfoActual so progress text reaches the subclass.
        /// </summary>
        protected virtual void GetCertificadosOnLine()
        {
            mFirmaDocumento.RevisaCertificadosOnLine(true
              , "http://diariooficial.gob.mx/certificadosSAT/lista.txt"
              , ShowInfoActual);
            mFirmaDocumento.RevisaCertificadosOnLine(false
              , "http://diariooficial.gob.mx/certificadosSAT/lista.txt"
              , ShowInfoActual);
        }

        protected virtual void GetListaTsa()
        {
            mFirmaDocumento.LoadListaTsa();
        }


        protected abstract int ConfirmaSigFirma();

        /// <summary>
        /// Each step is preceded by a cancellation check and followed by ReportaAvance. On a full
        /// successful run the method passes 1 fourteen times and 10 once, and GeneraBitacoraFin
        /// adds another 1. Most failed checks only add a message; signing is skipped when
        /// validation fails, the key check returns null, or mFirmaDocumento.Error is set after root
        /// registration.
        /// </summary>
        protected virtual void MainFirmaDocumentos()
        {
            try
            {
                // Every return, including this one, still runs the finally block, so messages are
                // shown, the log is written and Cancelado is set.
                if (mWorker.CancellationPending) return;
                mMensajesToShow = new List<CMensajes>();

                // The flag and the log events are cleared because both decide this run's outcome
                // and must not carry over from a previous run.
                mFirmaDocumento.Error = false;
                mBitacora.QuitaEventos();

                mBitacora.Proceso = string.Format("Validando entradas ...");

                // Returning here still runs the finally block, so the messages and the final log
                // are produced even when the inputs are invalid; the logged error keeps the run
                // from being reported as successful.
                if (!ValidarArchivosEntrada())
                {
                    mBitacora.AddEvento("Las entradas no son validas, no se firmo ningun documento");
                    ReportaAvance(10);
                    return;
                }

                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format("Cargando certificados Local ...");
                mFirmaDocumento.GetListCertificados();
                ReportaAvance(1);


                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format("Verificando certificados en [{0}]...",
                    "http://diariooficial.gob.mx/certificadosSAT/");
                GetCertificadosOnLine();
                ReportaAvance(1);


                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format("Cargando lista servidores TSA [{0}]...",
                    "http://diariooficial.gob.mx/certificadosSAT/TSAServers.xml");
                GetListaTsa();
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format(
                    "Verificando permisos en [{0}] ...", FileOutPut);
                mFirmaDocumento.VerificaPermisosCarpeta(FileOutPut);
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format(
                    "Copia certificado a directorio temporal [{0}] ...", mFirmaDocumento.RutaTemporal);
                // Writes the certificate bytes into the temporary folder under NombreCertificado.
                mFirmaDocumento.CertificadoToTmp(Certificado
                  , mFirmaDocumento.RutaTemporal
                  , NombreCertificado);
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format("Validación vigencia del certificado {0} ...", NombreCertificado);
                // An expired certificate adds an error message but does not stop the run here.
                if (!mFirmaDocumento.ValidaVigenciaCertificado(Certificado))
                {
                    mMensajesToShow.Add(
                        new CMensajes()
                        {
                            mTipo = (int)mTipoMensajes.Error,
                            mMensaje = string.Format(
                                "El certificado utilizado ha caducado",
                                Path.GetFileName(NombreCertificado),
                                mFirmaDocumento.MensajePrincipal)
                        });
                }
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = "Validación claves ...";
                // The returned bytes, not Certificado, are what the OCSP check and signing use;
                // null is treated as a certificate, key and password that do not belong together.
                byte[] nuevoCertificado = mFirmaDocumento.ValidaClavesRsa(
                    Certificado, LlavePrivadaFile, LlavePrivada);


                if (nuevoCertificado == null)
                {
                    mMensajesToShow.Add(
                        new CMensajes()
                        {
                            mTipo = (int)mTipoMensajes.Error,
                            mMensaje = "Los elementos de la e.firma no son validos, verifique sus datos."
                        });
                    // Stops before any signing; the finally block still shows this message and
                    // writes the log.
                    return;
                }
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = "Validación de Ruta ...";
                // As with expiry, a failed path check only adds a message and the run continues.
                if (!mFirmaDocumento.ValidacionRutaCertificado(Certificado))
                {
                    mMensajesToShow.Add(
                        new CMensajes()
                        {
                            mTipo = (int)mTipoMensajes.Error,
                            mMensaje = "La firma electrónica ingresada no fue emitida por el SAT."
                        });
                }
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = string.Format("Intentando Conectar a [{0}] ...", FirmaDocumento.UrlOCSP);

                // A failed connection adds a message but does not return; the OCSP check below is
                // skipped only if mFirmaDocumento.Error is set.
                if (!mFirmaDocumento.VerificaInternet())
                {
                    mMensajesToShow.Add(
                        new CMensajes()
                        {
                            mTipo = (int)mTipoMensajes.Error,
                            mMensaje = string.Format(
                            "La conexión con el servidor no pudo establecerse, verifique lo síguete:" +
                            "\n 1. Tener conexión a internet" +
                            "\n 2. Verificar que tenga acceso al SAT" +
                            "\n 3. Que su Firewall o Antivirus no este bloqueando la conexión"
                            , FirmaDocumento.UrlOCSP)
                        });
                }

                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                if (!mFirmaDocumento.Error)
                {
                    // Passes 0 as the consecutive number. A non-empty return is treated as an OCSP
                    // failure and wrapped in an error message.
                    string mensajeOSCP = RevisaCerificadoViaOcsp(nuevoCertificado, 0);
                    if (!string.IsNullOrEmpty(mensajeOSCP))
                    {
                        mMensajesToShow.Add(
                            new CMensajes()
                            {
                                mTipo = (int)mTipoMensajes.Error,
                                mMensaje = string.Format("Error OCSP : [{0}]", mensajeOSCP)
                            });
                    }
                    ReportaAvance(1);
                }

                if (mWorker.CancellationPending) return;
                mBitacora.Proceso = "Registrando certificado Root ";
                // After root registration, the Error check below is the gate before signing: any
                // step that set mFirmaDocumento.Error ends the run here, reporting progress 10.
                mFirmaDocumento.RegistraCertificadoAutorizador(Certificado);
                ReportaAvance(1);

                if (mFirmaDocumento.Error)
                {
                    ReportaAvance(10);
                    return;
                }
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                // Signs with the certificate returned by the key validation.
                FirmaDocumentos(nuevoCertificado);
                ReportaAvance(1);

                if (mWorker.CancellationPending) return;
                // The subclass packages the signed output.
                GeneraZip();
                ReportaAvance(10);
            }
            catch (Exception e)
            {
                // Any exception is logged rather than shown, and the finally block still reports
                // and writes the log.
                OnError(e);
            }
            finally
            {
                // Clears the helper's main message before the results are reported.
                mFirmaDocumento.MensajePrincipal = string.Empty;
                ShowListaMsg();
                GeneraBitacoraFin();
                // Cancellation is recorded after messages and the log have been produced.
                if (mWorker.CancellationPending)
                {
                    Cancelado = true;
                }
            }
        }

        /// <summary>
        /// The success or cancel notice comes first; success depends only on the log having no
        /// errors, not on mMensajesToShow. Error and information messages then appear in separate
        /// dialogs.
        /// </summary>
        public virtual void ShowListaMsg()
        {
            try
            {
                if (mWorker.CancellationPending)
                {
                    ShowInformacion("Proceso de firma cancelado.", "Resultado");

                }
                else if (mBitacora.NumErrores <= 0)
                    ShowInformacion("Operación terminada satisfactoriamente", "Resultado");

                StringBuilder builder = new StringBuilder();
                // Where is deferred, so Count and foreach below each walk the list again.
                IEnumerable<CMensajes> qry_err = mMensajesToShow.Where(tbl => tbl.mTipo == (int)mTipoMensajes.Error);

                IEnumerable<CMensajes> qry_inf = mMensajesToShow.Where(tbl => tbl.mTipo == (int)mTipoMensajes.Informacion);

                if (qry_err != null)
                {
                    if (qry_err.Count() > 0)
                    {
                        builder = new StringBuilder();
                        foreach (var tbl in qry_err)
                        {
                            builder.AppendLine(tbl.mMensaje);
                        }

                        // All error messages, one per line, go into a single ShowError call.
                        ShowError("Ocurrieron los siguientes errores al realizar la firma. \n" +
                            Environment.NewLine + builder.ToString());
                    }
                }

                if (qry_inf != null)
                {
                    if (qry_inf.Count() > 0)
                    {
                        builder = new StringBuilder();
                        foreach (var tbl in qry_inf)
                        {
                            builder.AppendLine(tbl.mMensaje);
                        }

                        ShowInformacion(Environment.NewLine + builder.ToString(), "Firma");
                    }
                }
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }
        protected abstract void ErrorFatal(Exception errorFatal);

        /// <summary>
        /// iConsecutivoRes is passed through unchanged; MainFirmaDocumentos always supplies 0.
        /// </summary>
        protected virtual string RevisaCerificadoViaOcsp(
            byte[] nuevoCertificado, int iConsecutivoRes)
        {
            mBitacora.Proceso = "Validación del certificado OCSP [Servicio Web]";
            return mFirmaDocumento.ValidaCertificadoOcsp(
               nuevoCertificado
               , Certificado, LlavePrivada, mFirmaDocumento.RutaTemporal, iConsecutivoRes);

        }

        /// <summary>
        /// Builds the log path from the output name: a FileOutPut of "D:\out\lote.jalmetro" passes
        /// "lote" to GetBitacoraName, and the result is placed in the temporary folder with ".xml"
        /// added. ShowNameBitacora runs before writing, so the subclass sees the path even if
        /// ToFile fails, which is shown as an error instead of logged.
        /// </summary>
        protected virtual void GeneraBitacoraFin()
        {
            try
            {
                ReportaAvance(1);

                mNameBitacora = mFirmaDocumento.RutaTemporal +
                 @"\" + mFirmaDocumento.GetBitacoraName(
                 Path.GetFileNameWithoutExtension(FileOutPut)) + ".xml";

                ShowNameBitacora();

                mFirmaDocumento.ToFile(mNameBitacora);

            }
            catch (Exception ex)
            {
                ShowError(
                    string.Format("No fue posible generar el reporte de errores[{0}]"
                    , ex.Message));
            }
        }

        /// <summary>
        /// Sets the log's current document first, so events from the steps below are recorded
        /// against this file.
        /// </summary>
        protected virtual void FirmarSimpleDocumento(
          byte[] nuevoCertificado, CDocsSign documento)
        {
            mBitacora.Documento = documento.Ruta;
            mFirmaDocumento.ValidaArchivo(documento.Nombre, documento.Contenido);

            mBitacora.Proceso = "Firmando documento " + documento.Ruta;

            mFirmaDocumento.ToDocx(documento.Ruta
                , mFirmaDocumento.RutaTemporal, documento.Contenido);

            // When the content is null, both signing and the TSA file are skipped for this
            // document.
            if (documento.Contenido != null)
            {
                string extencion = Path.GetExtension(documento.Nombre).ToLower();

                // A ".doc" name is changed to ".docx" on the CDocsSign object itself, so the entry
                // in Documentos keeps the new name. The comparison is on the lowered extension, so
                // "carta.doc" becomes "carta.docx" and "CARTA.DOC" becomes "CARTA.DOCx".
                if (extencion.Equals(".doc"))
                {
                    documento.Nombre += "x";
                    extencion += "x";
                }

                mFirmaDocumento.FirmaDocumentoCertificado(
                     mFirmaDocumento.RutaTemporal,
                     documento.Contenido,
                     nuevoCertificado, Certificado, LlavePrivada, documento.Nombre, documento.EsMultiple, Razon, Ubicacion, TimeStamp);

                //Only build tsa file for docx
                if (extencion.Equals(".docx"))
                    mFirmaDocumento.BuildTsaFile(
                        Tools.Tools.LeerArchivos(
                        mFirmaDocumento.RutaTemporal + @"\" + documento.Nombre),
                        mFirmaDocumento.RutaTemporal + @"\" +
                        Path.GetFileNameWithoutExtension(documento.Nombre) + ".tsa");
            }
        }





        /// <summary>
        /// Moves each file into ruta under its own name; null or empty arrays do nothing, and
        /// File.Move throws if a file with that name already exists there, leaving the rest
        /// unmoved.
        /// </summary>
        protected void MoveFiles(string[] files, string ruta)
        {
            if (files == null) return;
            if (files.Length <= 0) return;
            foreach (var file in files)
            {
                File.Move(file, ruta + @"\" + Path.GetFileName(file));
            }
        }


        /// <summary>
        /// Builds a TSA file only for the first document, from its contents before signing.
        /// </summary>
        protected virtual void BuildTsaFileFirsDoc()
        {
            if (Documentos != null)
            {
                if (Documentos.Count() > 0)
                    BuildTsaFile(Documentos.First());
            }

        }

        /// <summary>
        /// The TSA file is named after the document, so "acta.pdf" produces "acta.tsa" in the
        /// temporary folder; a null document is ignored.
        /// </summary>
        protected virtual void BuildTsaFile(CDocsSign documento)
        {
            if (documento != null)
            {
                mFirmaDocumento.BuildTsaFile(documento.Contenido,
                    mFirmaDocumento.RutaTemporal + @"\" +
                    Path.GetFileNameWithoutExtension(documento.Nombre) + ".tsa");
            }
        }
        /// <summary>
        /// The first document's TSA file is built before the loop. Each document gets its own
        /// signing time, and an exception on one document is logged while the loop continues with
        /// the next.
        /// </summary>
        protected virtual void FirmaDocumentos(
          byte[] nuevoCertificado)
        {
            BuildTsaFileFirsDoc();

            foreach (var documento in Documentos)
            {
                try
                {
                    mFirmaDocumento.mHoraFirma = DateTime.Now;
                    ShowInfoFirmaActual(documento);

                    FirmarSimpleDocumento(
                      nuevoCertificado, documento);
                }
                catch (Exception e)
                {
                    OnError(e);
                }
            }
        }
        /// <summary>
        /// Scans only the top level of the folder. Each extension loses its dot and is lowered
        /// before matching, so "Reporte.PDF" matches "pdf"; list entries must therefore be lower
        /// case without dots. Every matching file is read fully into memory.
        /// </summary>
        public static List<CDocsSign> FindAllFiles(
           string directorio, string[] extenciones)
        {
            List<CDocsSign> mArchivos = new List<CDocsSign>();
            DirectoryInfo directoryInfo = new DirectoryInfo(directorio);
            FileInfo[] directorios_correctos = directoryInfo.GetFiles();
            IEnumerable<FileInfo> qry_correctos = directorios_correctos.Where(
                tbl => extenciones.Contains(tbl.Extension.Replace(".", "").ToLower()));

            if (qry_correctos != null)
            {
                if (qry_correctos.Count() > 0)
                {
                    foreach (var tbl in qry_correctos)
                    {
                        mArchivos.Add(new CDocsSign()
                            { Nombre = tbl.Name, Ruta = tbl.FullName,
                                Contenido = Tools.Tools.LeerArchivos(tbl.FullName) });
                    }
                }
            }
            return mArchivos;
        }

        /// <summary>
        /// Counts top-level files whose extension is not in the list and returns the number as
        /// text, for example "3" for three non-matching files.
        /// </summary>
        public static string FindExlude(
          string directorio, string[] extenciones)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directorio);
            FileInfo[] directorios_correctos = directoryInfo.GetFiles();
            string[] qry_correctos = directorios_correctos.Where(
                tbl => !extenciones.Contains(tbl.Extension.Replace(".", "").ToLower())).Select(tbl => tbl.Name).ToArray();
            return qry_correctos.Count().ToString();
        }

        /// <summary>
        /// Returns the names of the immediate subfolders joined with commas, for example "a,b", or
        /// an empty string when there are none.
        /// </summary>
        public static string FindDirectory(
          string directorio, string[] extenciones)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directorio);
            DirectoryInfo[] directorios_correctos = directoryInfo.GetDirectories();

            string[] qry_correctos = directorios_correctos.Select(tbl => tbl.Name).ToArray();
            return string.Join(",", qry_correctos);
        }

        protected virtual void LimpiaControles()
        {

        }
        #endregion Public Methods

        protected abstract void ShowInformacion(string mensaje, string title);

        /// <summary>
        /// Uses the log path from the last GeneraBitacoraFin, which is null before any run has
        /// finished.
        /// </summary>
        public virtual void SaveBitacora(string destino)
        {
            SaveBitacora(mNameBitacora, destino);
        }

        /// <summary>
        /// Reports the export using destino's name without extension: "C:\x\informe.xml" shows
        /// "Informe informe exportado correctamente".
        /// </summary>
        public virtual void SaveBitacora(string origen, string destino)
        {
            string nombre = Path.GetFileNameWithoutExtension(destino);
            ShowInformacion("Informe " + string.Format("{0} exportado correctamente", nombre), Informe);
        }

        /// <summary>
        /// Static, so it builds a ClienteJalmetro with four null arguments to call its
        /// ShowInformacion with VERSION and an empty title.
        /// </summary>
        public static void Version()
        {
            ClienteJalmetro cliente = new ClienteJalmetro(null, null, null, null);
            cliente.ShowInformacion(VERSION, "");
        }

        public abstract void ShowBitacora(string nameBitacora);
    }
}
