/*
 * Signs Word and PDF files with a user's certificate and key after a series of checks, each of
 * which logs problems into one shared Bitacora and raises mError instead of throwing. The shared
 * state implies a calling order. VerificaInternet picks the OCSP address and records the server
 * and local times. GetListCertificados and LoadListaTsa then fill the certificate catalogue and
 * the time-stamp server list. The key, validity, chain and OCSP checks come next, then
 * BuildTsaFile picks the first answering time-stamp server. FirmaDocumentoCertificado reads that
 * state to sign, and GeneraZip packs the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using CryptoUtils;
using DataLayer;
using Firmas;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509.Store;
using ServiceAppInterfases;
using System.Security.Permissions;
using Tools;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ServiceApp
{
    /// <summary>
    /// ToXml serializes this class with XmlSerializer, which writes the public read/write
    /// properties and the TsaServer element and skips the XmlIgnore times.
    /// </summary>
    [Serializable()]
    public class FirmaDocumento: IFirmaDocumento
    {
        /// <summary>
        /// File name of the certificate list; RevisaCertificadosOnLine removes or replaces this
        /// same literal in the list address to reach the folder holding the files.
        /// </summary>
        public const string UrlNameListaCertificados = "lista.txt";
        /// <summary>
        /// Put in place of the list file name when RevisaCertificadosOnLine runs with isRoot false.
        /// </summary>
        public const string UrlNameCetrificadosRoot = "Root/";

        /// <summary>
        /// url Productivo
        /// </summary>
        public const string UrlCertificadosRoot = "http://diariooficial.gob.mx/certificadosSAT/";
        /// <summary>
        /// url Productivo
        /// </summary>
        public const string UrlCertificados = "http://diariooficial.gob.mx/certificadosSAT/";
        /// <summary>
        /// url Productivo
        /// </summary>
        public const string UrlTsaList = "http://diariooficial.gob.mx/certificadosSAT/TSAServers.xml";
        /// <summary>
        /// url Productivo jalmetro viewer
        /// </summary>
        public const string UrlJalmetroViewer = "http://diariooficial.gob.mx/entrega_publicacion_verifJALMETRO.php";
        /// <summary>
        /// url Productivo
        /// </summary>
        public static string UrlOCSP = "https://cfdi.sat.gob.mx/edofiel";

        /// <summary>
        /// Logged by ValidaClavesRsa when Generar gives back no PKCS#12 container.
        /// </summary>
        public const string CLAVES_INCORRECTAS = "Los elementos de la e.firma no son validos, verifique sus datos.";
        /// <summary>
        /// Logged by ValidacionRutaCertificado when Ocsp.ValidacionRuta rejects the certificate
        /// path.
        /// </summary>
        public const string RUTA_NO_ADECUADA = "La firma electrónica ingresada no fue emitida por el SAT.";
        public const string NO_INTERNET = "La conexión con el servidor no pudo establecerse, verifique lo síguete:\n 1. Tener conexión a internet\n 2. Verificar que tenga acceso al SAT\n 3. Que su Firewall o Antivirus no este bloqueando la conexión";
        public const string ERR_FIRMAR_RESUMEN = "Ocurrieron los siguientes errores al realizar la firma. \n";
        public const string INFO_FIRMAR_RESUMEN = "";

        public const int MinutosTolerancia = 15;
        public const int TiempoMonitor = 5;//Tiempo del monitor en segundo

        public delegate void InformaDescargaCertificado(string message);
        /// <summary>
        /// Reads and replaces the list inside mBitacora, so it needs an instance built with the
        /// Bitacora constructor.
        /// </summary>
        public List<Log> Eventos
        {
            get { return mBitacora.Eventos; }
            set { mBitacora.Eventos = value; }
        }
        /// <summary>
        /// Catalogue of responsible and root certificates; it is replaced by GetListCertificados
        /// and searched by the key, chain, store and online checks.
        /// </summary>
        protected Certificados mAllCertificados;
        /// <summary>
        /// Time-stamp servers in try order, filled by LoadListaTsa and walked by the public
        /// BuildTsaFile; it is null until LoadListaTsa runs.
        /// </summary>
        protected List<CTsa> mListaServerTsa;
        /// <summary>
        /// Responsible certificate found by ValidacionRutaCertificado; null when the signer's
        /// issuer is missing from the catalogue.
        /// </summary>
        protected byte[] mCertificadoResponsable;
        /// <summary>
        /// Raw OCSP response from ValidaCertificadoOcsp, also saved as an Ocsp .res file; the PDF
        /// signing calls that use a TSA get it by ref and may replace it.
        /// </summary>
        protected byte[] mResOcspSignDocs;
        /// <summary>
        /// ValidaCertificadoOcsp sets the backing field from the certificate's signature algorithm,
        /// and only the Word signing path passes it on.
        /// </summary>
        public string Algoritmo
        {
            get
            {
                return mAlgoritmo;
            }

            set
            {
                mAlgoritmo = value;
            }
        }

        public string RutaTemporal
        {
            get
            {
                return mRutaTemporal;
            }

            set
            {
                mRutaTemporal = value;
            }
        }

        /// <summary>
        /// Wraps the static UrlOCSP, so a set here changes the address for every instance;
        /// VerificaInternet later overwrites it with its first or fallback address.
        /// </summary>
        public string ServicioOscp
        {
            get
            {
                return UrlOCSP;
            }

            set
            {
                UrlOCSP = value;
            }
        }

        protected string mAlgoritmo;
        protected string mRutaTemporal;
        /// <summary>
        /// Only the Bitacora constructor sets this log, and nearly every method writes to it.
        /// </summary>
        protected readonly Bitacora mBitacora;
        /// <summary>
        /// Carries the failure text of ValidaVigenciaCertificado to the caller;
        /// ValidacionRutaCertificado uses it only briefly and empties it again.
        /// </summary>
        public string MensajePrincipal { get; set; }
        private bool mError;
        private string esError;

        /// <summary>
        /// Setting Error through this property also keeps EsError at "Si" or "No"; the many places
        /// that assign mError directly leave EsError as it was.
        /// </summary>
        public bool Error
        {
            get
            {
                return mError;
            }

            set
            {
                mError = value;
                if (mError) esError = "Si";
                else esError = "No";
            }
        }

        public string EsError
        {
            get
            {
                return esError;
            }

            set
            {
                esError = value;
            }
        }

        /// <summary>
        /// Raw Date header of the OCSP server's reply, kept as text and passed to the Word signer
        /// and into GetHoraFirmas.
        /// </summary>
        protected string _mHoraOCSP;
        [XmlIgnore]
        public string mHoraOCSP
        {
            get
            { return _mHoraOCSP; }
            set { _mHoraOCSP = value; }
        }

        /// <summary>
        /// Local clock time that VerificaInternet takes right after a response, so it can be set
        /// beside the server's Date header.
        /// </summary>
        protected DateTime _mHoraSistema;

        [XmlIgnore]
        public DateTime mHoraSistema
        {
            get
            {
                return _mHoraSistema;
            }

            set
            {
                _mHoraSistema = value;
            }
        }
        /// <summary>
        /// Not assigned in this class, but passed to every signing call and shown by GetHoraFirmas.
        /// </summary>
        [XmlIgnore]
        public DateTime mHoraFirma { get; set; }
        /// <summary>
        /// Generation time of the last time-stamp token, set by the protected BuildTsaFile and
        /// passed to the multiple-signature PDF call that uses a TSA.
        /// </summary>
        [XmlIgnore]
        public DateTime mHoraTSA { get; set; }

        /// <summary>
        /// Address of the server that answered in BuildTsaFile; FirmaDocumentoCertificado logs a
        /// note when it is empty and hands it to the PDF TSA calls.
        /// </summary>
        [XmlElement(ElementName = "TsaServer")]
        public string mUrlServerTsa { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor in ToXml; it creates an empty
        /// catalogue but leaves mBitacora null, and the checks all log through it.
        /// </summary>
        public FirmaDocumento()
        {
            mAllCertificados = new Certificados();
        }

        /// <summary>
        /// Shares the caller's log but leaves mAllCertificados null, so GetListCertificados must
        /// run before any catalogue lookup.
        /// </summary>
        public FirmaDocumento(Bitacora bitacora)
        {
            mBitacora = bitacora;
        }

        /// <summary>
        /// Registra un error dentro de la bitacora de el objeto
        /// </summary>
        /// <param name="eInterno">Excepcion a la cual se le deja un error </param>

        private void OnError(Exception eInterno)
        {
            // Raises mError without the Error setter, so EsError is not updated; anything thrown
            // while logging is swallowed, so reporting an error never throws out of a caller's
            // catch block.
            try
            {
                mError = true;
                mBitacora.AddEvento(eInterno);
            }
            catch (Exception)
            {


            }

        }
        /// <summary>
        /// Firma documentos '.docx.pdf'
        /// </summary>
        /// <param name="rutaTmp">Ruta temporal</param>
        /// <param name="documentoFirmar">Contenido del documento</param>
        /// <param name="certificadoNuevo">Certificado responsable</param>
        /// <param name="certificadOriginal">Certificado original</param>
        /// <param name="clave">clave privada</param>
        /// <param name="fileName">Nombre del archivo a firmar</param>
        /// <param name="esMultiple">Indica si se esta realizando una firma multiple</param>
        /// <param name="razon">Razon Firma atributo opcional</param>
        /// <param name="ubicacion">Ubicacion atributo opcional</param>
        /// <param name="timeStamp">Define si la firma va llevar Timestamp</param>
        public void FirmaDocumentoCertificado(string rutaTmp, byte[] documentoFirmar, byte[] certificadoNuevo, byte[] certificadOriginal, string clave, string fileName, bool esMultiple, string razon = "", string ubicacion = "", bool timeStamp = true)
        {
            // The flag is reset for each document so an earlier failure does not mark this one;
            // exceptions from the signers are not caught here and reach the caller.
            mError = false;
            string resOCSP = string.Empty;
            WordSign word = new WordSign();
            // The extension picks the branch; any extension other than .docx, .doc or .pdf does
            // nothing and leaves mError false.
            string extencion = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(mUrlServerTsa)) mBitacora.AddEvento("No hay una url para el servidor del TimeStamp", false);
            switch (extencion.ToLower())
            {
                case ".docx":

                    if (MimeTypes.IsWord(rutaTmp + "\\" + fileName))
                    {
                        word.Firmar(certificadoNuevo, rutaTmp + "\\" + fileName, clave, Algoritmo, mHoraOCSP, mHoraSistema, mHoraFirma);
                        resOCSP = string.Format("El documento se firmó con servidor TimeStamp {0}", mUrlServerTsa);

                    }
                    else
                    {
                        mBitacora.AddEvento(string.Format("Su documento {0} presenta problemas de formato, por favor verifique que sea un archivo word", fileName));
                        mError = true;
                    }
                    break;
                case ".doc":
                    if (MimeTypes.IsWord(rutaTmp + "\\" + fileName))
                    {
                        word.Firmar(certificadoNuevo, rutaTmp + "\\" + Path.GetFileNameWithoutExtension(fileName) + ".docx", clave, Algoritmo, mHoraOCSP, mHoraSistema, mHoraFirma);
                        resOCSP = string.Format("El documento se firmó con servidor TimeStamp {0}", mUrlServerTsa);
                    }
                    else
                    {
                        mBitacora.AddEvento(string.Format("Su documento {0} presenta problemas de formato, por favor verifique que sea un archivo word", fileName));
                        mError = true;
                    }
                    break;
                case ".pdf":
                    if (MimeTypes.IsPdf(rutaTmp + "\\" + fileName))
                    {
                        PdfSign PdfFirmante = new PdfSign();
                        // PDFs take three paths. Multiple signing with a time stamp and multiple
                        // signing without one are separate branches. Single signing always uses
                        // the TSA call, whatever timeStamp says.
                        if (esMultiple)
                        {
                            if (timeStamp)
                            {
                                MemoryStream GenPdfFirmado;
                                // The signer fills resOCSP and may replace mResOcspSignDocs
                                // through ref; the stream is written over rutaTmp\<base>.pdf,
                                // replacing a file of that name.
                                GenPdfFirmado = PdfFirmante.FirmarMultiplePdfByTsa(UrlOCSP, mUrlServerTsa, documentoFirmar, certificadoNuevo, certificadOriginal, clave, GetHoraFirmas(), mHoraFirma, ref mResOcspSignDocs, ref resOCSP, esMultiple, mHoraTSA, razon, ubicacion);
                                using (FileStream archivoGenerado = new FileStream(rutaTmp + "\\" + Path.GetFileNameWithoutExtension(fileName) + ".pdf", FileMode.Create))
                                {
                                    GenPdfFirmado.WriteTo(archivoGenerado);
                                    archivoGenerado.Dispose();
                                }//FileStream
                            }//if (timeStamp)
                            else
                            {
                                MemoryStream GenPdfFirmado;
                                // Invisible multiple signature: neither the OCSP nor the TSA
                                // address is passed, and mResOcspSignDocs is left as it was.
                                GenPdfFirmado = PdfFirmante.FirmarMultiplePdfInvisible(documentoFirmar, certificadoNuevo, certificadOriginal, clave, GetHoraFirmas(), mHoraFirma, ref resOCSP, esMultiple, razon, ubicacion);
                                using (FileStream archivoGenerado = new FileStream(rutaTmp + "\\" + Path.GetFileNameWithoutExtension(fileName) + ".pdf", FileMode.Create))
                                {
                                    GenPdfFirmado.WriteTo(archivoGenerado);
                                    archivoGenerado.Dispose();
                                }//FileStream
                            }
                        }
                        else
                        {
                            MemoryStream GenPdfFirmado;
                            GenPdfFirmado = PdfFirmante.FirmarPdfByTsa(UrlOCSP, mUrlServerTsa, documentoFirmar, certificadoNuevo, certificadOriginal, clave, GetHoraFirmas(), mHoraFirma, ref mResOcspSignDocs, ref resOCSP, esMultiple);
                            using (FileStream archivoGenerado = new FileStream(rutaTmp + "\\" + Path.GetFileNameWithoutExtension(fileName) + ".pdf", FileMode.Create))
                            {
                                GenPdfFirmado.WriteTo(archivoGenerado);
                                archivoGenerado.Dispose();
                            }//FileStream
                        }//else multiple
                    }
                    else
                    {
                        mBitacora.AddEvento(string.Format("Su documento {0}  presenta problemas de formato, por favor verifique que sea un archivo pdf", fileName));
                        mError = true;
                    }
                    break;
                default:
                    break;
            }
            // Whatever text a signer left in resOCSP is logged once at the end, for all branches.
            if (!string.IsNullOrEmpty(resOCSP)) mBitacora.AddEvento(string.Format("{0}", resOCSP), false);

        }

        /// <summary>
        /// Joins the three recorded times into the text each PDF signing call receives; the two
        /// dates use the current culture's "G" pattern, after the OCSP Date header as stored.
        /// </summary>
        public string GetHoraFirmas()
        {
            return string.Format("Hora ocsp :{0},Hora sistema:{1},Hora firma:{2}", mHoraOCSP, mHoraSistema.ToString("G"), mHoraFirma.ToString("G"));
        }
        /// <summary>
        /// Returns an empty string on success and also when only the OCSP query fails, since that
        /// failure is logged and flagged instead; any other error's message is returned.
        /// </summary>
        public string ValidaCertificadoOcsp(byte[] nuevoCertificado, byte[] certificado, string password, string rutaTmp, int iConsecutivoRes)
        {
            string result = string.Empty;
            try
            {
                // Parses the original certificate with BouncyCastle to take its signature
                // algorithm name, which the Word signature later uses.
                X509Certificate x509 = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificado);
                mAlgoritmo = x509.SigAlgName;
                PdfSign pdfFirmante = new PdfSign();

                try
                {
                    //Revisión del certificado a traves del OCSP
                    mResOcspSignDocs = pdfFirmante.ValidaCertificadoOcsp(UrlOCSP, nuevoCertificado, certificado, password);
                }
                catch (Exception eInterno)
                {
                    // Null means there is no response, so no .res file is written.
                    mResOcspSignDocs = null;
                    OnError(new Exception(string.Format("Respuesta OCSP [{0}]", eInterno.Message)));
                }
                if (mResOcspSignDocs != null)
                {
                    // The counter is part of the name only when it is positive: iConsecutivoRes 3
                    // gives rutaTmp\Ocsp3.res, while 0 or a negative value gives rutaTmp\Ocsp.res,
                    // overwritten each time.
                    using (FileStream fs = new FileStream(string.Format("{0}Ocsp{1}.res", rutaTmp + "\\", iConsecutivoRes > 0 ? iConsecutivoRes.ToString() : ""), FileMode.Create))
                    {
                        fs.Write(mResOcspSignDocs, 0, mResOcspSignDocs.Length);
                        fs.Dispose();
                    }//FileStream
                }//if (mResOcspSignDocs != null)
            }
            catch (Exception eInterno)
            {
                OnError(eInterno);
                result = eInterno.Message;
            }
            return result;
        }

        /// <summary>
        /// Builds a PKCS#12 container from the key file, certificate and password, adding the
        /// responsible and root certificates found in the catalogue; it returns null when Generar
        /// yields nothing or anything throws.
        /// </summary>
        public byte[] ValidaClavesRsa(byte[] certificado, byte[] claveFile, string clave)
        {
            // Counts the certificates in the chain given to Generar: 1 for the signer alone, 2
            // once the responsible certificate is found.
            int NoEntidadCerList = 1;
            byte[] c12FileTemp = null;
            try
            {
                // The responsible certificate is looked up by the name GetResponsable takes from
                // the signer, and its CN then names the root; the null check below shows the first
                // lookup can miss.
                byte[] certificadoResponsable = mAllCertificados.ByResponsable(CryptoUtils.Ocsp.GetResponsable(certificado));
                string[] responsableRoot = mAllCertificados.GetResponsableRoot(certificadoResponsable, "CN");
                byte[] certificadoRoot = mAllCertificados.GetCertificadoRoot(responsableRoot);
                if (certificadoResponsable != null) NoEntidadCerList++;

                c12FileTemp = new Pkcs12Pfx().Generar(claveFile, certificado, clave, certificadoResponsable, certificadoRoot, NoEntidadCerList);

                if (c12FileTemp == null)
                {
                    mError = true;
                    mBitacora.AddEvento(CLAVES_INCORRECTAS);
                }//c12FileTemp == null

            }
            catch (Exception eInterno)
            {
                OnError(eInterno);
            }
            return c12FileTemp;
        }

        /// <summary>
        /// Writes the bytes under the bare file name of archivoFirmar inside rutaDestino, dropping
        /// any folder part and overwriting an existing file.
        /// </summary>
        public void CertificadoToTmp(byte[] certificado, string rutaDestino, string archivoFirmar)
        {
            try
            {
                using (FileStream certificadoCopy = new FileStream(rutaDestino + "\\" + Path.GetFileName(archivoFirmar), FileMode.Create))
                {
                    certificadoCopy.Write(certificado, 0, certificado.Length);
                    certificadoCopy.Dispose();
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// A .doc is converted from rutaOrigen to a .docx with the same base name in rutaDestino,
        /// and contenido is not used then; any other file is written from contenido under its own
        /// name.
        /// </summary>
        public void ToDocx(string rutaOrigen, string rutaDestino, byte[] contenido)
        {
            string result = string.Empty;
            try
            {
                string fileName = Path.GetFileName(rutaOrigen);
                string finalName = Path.GetFileNameWithoutExtension(rutaOrigen);
                if (Path.GetExtension(rutaOrigen).ToLower() == ".doc")
                {
                    result = new DocConvertidor().ConvertirDocx(rutaOrigen, rutaDestino + "\\" + finalName + ".docx");
                    // The converter signals success only by returning the exact text "convertido";
                    // any other return is treated as a format problem.
                    if (result != "convertido")
                    {
                        mBitacora.AddEvento(string.Format("Su documento {0} .doc presenta problemas de formato, por favor verifiquelo", rutaOrigen));
                        mError = true;
                    }
                }
                else
                {
                    using (FileStream certificadoCopy = new FileStream(rutaDestino + "\\" + fileName, FileMode.Create))
                    {
                        certificadoCopy.Write(contenido, 0, contenido.Length);
                        certificadoCopy.Dispose();
                    }//Documento Copy
                }//Else doc
            }
            catch (Exception eInterno)
            {
                OnError(new Exception(string.Format(eInterno.Message + "Documento [{0}]", rutaOrigen)));
            }
        }

        /// <summary>
        /// Only null counts as missing content, so an empty array passes; this overload logs with
        /// an empty file name.
        /// </summary>
        public void ValidaArchivo(byte[] fileContent)
        {
            ValidaArchivo(string.Empty, fileContent);
        }

        public void ValidaArchivo(string file, byte[] fileContent)
        {
            try
            {
                if (fileContent == null)
                {
                    mError = true;
                    mBitacora.AddEvento(string.Format("El archivo {0} esta vacio favor de verificar.", file));
                }//fileContent != null
            }
            catch (Exception eInterno)
            {
                OnError(eInterno);
            }
        }

        public void ValidaArchivo(string ruta)
        {
            try
            {
                // Only a null result is reported; a read that throws ends in OnError instead.
                byte[] fileContent = Tools.Tools.LeerArchivos(ruta);
                if (fileContent == null)
                {
                    mError = true;
                    mBitacora.AddEvento(string.Format("El archivo {0} esta vacio favor de verificar.", ruta));
                }//fileContent != null
            }
            catch (Exception eInterno)
            {
                OnError(eInterno);
            }
        }

        /// <summary>
        /// Probes the OCSP service to show the network works, choosing UrlOCSP on the way and
        /// recording the server's Date header and the local time.
        /// </summary>
        public bool VerificaInternet()
        {
            WebRequest request = null;
            WebResponse response = null;
            // Each call restarts from the first address, so a fallback chosen earlier does not
            // stick.
            UrlOCSP = "https://cfdi.sat.gob.mx/edofiel";
            var url = UrlOCSP;
            try
            {
                try
                {
                    request = WebRequest.Create(url);
                    response = request.GetResponse();
                }
                catch (Exception ex)
                {
                    // A failure whose message contains "401" after its first character is
                    // rethrown, so the outer handler reports a proxy or firewall block; other
                    // failures switch to the fallback address.
                    if (ex.Message.IndexOf("401") > 0) throw ex;

                    //Se salta a la validacion del servidor
                    UrlOCSP = "http://www.sat.gob.mx/ocsp";
                    // If the fallback also fails, its exception goes to the outer handlers, whose
                    // messages still name the first address kept in url.
                    request = WebRequest.Create(UrlOCSP);
                    response = request.GetResponse();
                }

                // The local time is taken right after a response; the Date header is stored only
                // when present.
                mHoraSistema = DateTime.Now;
                if (response.Headers["Date"] != null) mHoraOCSP = response.Headers["Date"].ToString();//Hora del servidor ocsp
                response.Close();
                return true;
            }//try
            catch (WebException ex)
            {
                mError = true;
                // Name-resolution failures, 401 refusals and other web errors get separate log
                // texts; each returns false with mError set.
                if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    mBitacora.AddEvento(string.Format("Url[{0}] {1}", url, WebExceptionStatus.NameResolutionFailure));
                }
                else if (ex.Status == WebExceptionStatus.ProtocolError && ex.Message.IndexOf("401") > 0)
                {
                    mBitacora.AddEvento(string.Format("El proxy o firewall  de la red en la que se encuentra  no le permite el acceso a la url {0}, asegúrese de haber ingresado sus credenciales para acceder a internet y en su caso consulte a su administrador de red para verificar que tenga acceso a la url mencionada", url));
                }
                else
                {
                    mBitacora.AddEvento(string.Format("Url[{0}] {1}", url, ex.Message));
                }
                return false;
            }
            catch (Exception eInterno)
            {
                mError = true;
                OnError(eInterno);
                return false;
            }
        }

        /// <summary>
        /// CertificateData returns an empty string when it has nothing to report and a message
        /// otherwise; that message becomes MensajePrincipal, is logged, and the method returns
        /// false.
        /// </summary>
        public bool ValidaVigenciaCertificado(byte[] certificadoRuta)
        {
            string result = string.Empty;
            try
            {
                OpenCerKey oc = new OpenCerKey();
                result = oc.CertificateData(certificadoRuta);
                if (!string.IsNullOrEmpty(result))
                {
                    mError = true;
                    this.MensajePrincipal = result;
                    mBitacora.AddEvento(result);
                    return false;
                }
            }
            catch (Exception eInterno)
            {
                mError = true;
                OnError(eInterno);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Carga la lista de certificados
        /// </summary>
        public void GetListCertificados()
        {
            // A failure to fetch or parse the list is logged as an event but does not set mError.
            try
            {
                mAllCertificados = Certificados.Parse(Certificados.GetCertificados());
            }
            catch (Exception e)
            {
                mBitacora.AddEvento(e.Message, false);
            }
            finally
            {
                // The catalogue is never left null, so later lookups have an object to work on,
                // and a warning is logged when its local list is empty.
                if (mAllCertificados == null)
                {
                    mAllCertificados = new Certificados();
                }
                if (!(mAllCertificados.ListCertificadosLocal.Count > 0))//Se verifica que se haya podido cargar la bitacora en local
                {
                    mBitacora.AddEvento(string.Format("La lista de certificados [Local] esta vacia favor de revisar el contenido del archivo {0}", "Certificados\\xCertificados.xml"), false);
                }
            }

        }

        /// <summary>
        /// valida que el certificado responsable este dentro de la lista de autorizados
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool ValidacionRutaCertificado(byte[] cert)
        {
            // The issuer's responsible certificate must be in the catalogue, and then
            // Ocsp.ValidacionRuta must accept the path; either miss logs and returns false.
            try
            {
                Ocsp ocsp = new Ocsp();
                string responsable = Ocsp.GetResponsable(cert);
                mCertificadoResponsable = mAllCertificados.ByResponsable(responsable);
                if (mCertificadoResponsable == null)
                {
                    mError = true;
                    // MensajePrincipal only carries the log text here and is emptied right after,
                    // so a caller finds no message in it after this failure.
                    this.MensajePrincipal = string.Format("No se encontro el certificado del responsable [{0}]", responsable);
                    mBitacora.AddEvento(MensajePrincipal);
                    MensajePrincipal = string.Empty;
                    return false;
                }

                bool rutaCertificado = ocsp.ValidacionRuta(cert, mCertificadoResponsable);//Se valida la ruta del certificado
                if (!rutaCertificado)
                {
                    mError = true;
                    mBitacora.AddEvento(RUTA_NO_ADECUADA);
                    return false;
                }
            }
            catch (Exception eInterno)
            {
                mError = true;
                OnError(eInterno);
                return false;
            }
            return true;
        }

        /// <summary>
        ///  Genera el archivo zip
        /// </summary>
        /// <param name="strPath">Ruta del directorio  donde se encuentran las carpetas a comprimir (copias temporales de los documentos)</param>
        /// <param name="strNomDes">Nombre del archivo zip que se generara; este se guardara en el mismo directorio en el que se encuentras las carpetas </param>
        /// <param name="llaveEncriptaZip">Llave para encriptar </param>
        /// <param name="bEncripta">Especifica si se empleara la de encriptacion </param>
        public void GeneraZip(string strPath, string strNomDes, byte[] llaveEncriptaZip, bool bEncripta)
        {
            string result = string.Empty;
            try
            {
                // GeneraZipJalmetro leaves the archive in strPath under the file name of
                // strNomDes; an error text it returns is logged, but the move below is still
                // attempted.
                GeneraZip generaZip = new GeneraZip();
                result = generaZip.GeneraZipJalmetro(strPath, strNomDes, llaveEncriptaZip, bEncripta);
                if (!string.IsNullOrEmpty(result))
                {
                    mBitacora.AddEvento(result);
                    mError = true;
                }
                // File.Move throws when the target exists, so an old archive is deleted first;
                // strPath "tmp" and strNomDes "out\a.zip" move tmp\a.zip to out\a.zip.
                if (File.Exists(strNomDes))
                {
                    File.Delete(strNomDes);
                }
                File.Move(strPath + "\\" + Path.GetFileName(strNomDes), strNomDes);
            }
            catch (Exception eInterno)
            {
                mError = true;
                OnError(eInterno);
            }

        }

        public byte[] GetCertificadoResource(string name)
        {
            return DCertificados.GetCertificadoResource(name);
        }



        public void VerificaPermisosCarpeta(string ruta)
        {
            string carpeta = string.Empty;
            string archivo = string.Empty;
            try
            {
                // carpeta and archivo serve only the failure message, and Replace removes every
                // occurrence of the file name from the path; the demand itself covers the full
                // path.
                archivo = Path.GetFileName(ruta);
                carpeta = ruta.Replace(archivo, "");
                FileIOPermission fp = new FileIOPermission(FileIOPermissionAccess.Write, ruta);
                fp.Demand();
            }
            catch (System.Security.SecurityException Exseg)
            {
                this.mError = true;
                OnError(new Exception(string.Format("Es posible que no tenga permisos en la carpeta {0} para el archivo {1} Detalles{2} ", carpeta, archivo, Exseg.Message)));
            }
            catch (Exception ex)
            {
                this.mError = true;
                OnError(ex);
            }
        }

        public void RevisaCertificadosOnLine(bool isRoot, string url, InformaDescargaCertificado infoDescargaCertificado)
        {
            // Gets the remote list of certificate files, hands it to the catalogue's
            // RevisaCertificadosFaltantes with the folder address and the progress callback, and
            // then saves the catalogue; problems are logged without setting mError.
            try
            {
                DataLayer.DCertificados dCertificados = new DataLayer.DCertificados();
                List<string> lista = dCertificados.GetListFiles(url, !isRoot);
                // Turns the list address into the files' folder: with isRoot false,
                // ".../lista.txt" becomes ".../Root/", and with isRoot true it becomes ".../"; the
                // catch below reports this rewritten address.
                if (!isRoot) url = url.Replace("lista.txt", UrlNameCetrificadosRoot);
                else url = url.Replace("lista.txt", "");
                string mensaje = string.Format("No se encontraron certificados en {0}", url);
                if (lista == null)
                {
                    mBitacora.AddEvento(mensaje);
                    return;
                }
                // A null list and an empty list both end the run with the same message, before
                // anything is saved.
                if (lista.Count() == 0)
                {
                    mBitacora.AddEvento(mensaje);
                    return;
                }
                List<string> mensajes = mAllCertificados.RevisaCertificadosFaltantes(isRoot, lista, url, infoDescargaCertificado);
                // Saved even when no messages come back, so the file holds whatever the check
                // changed.
                mAllCertificados.Save("Certificados\\xCertificados.xml");
                if (mensajes != null)
                {
                    foreach (string mens in mensajes)
                    {
                        mBitacora.AddEvento(mens, false);
                    }
                }
            }//try
            catch (Exception ex)
            {
                mBitacora.AddEvento(string.Format("Ocurrio un error al actualizar los certificados desde {0}[{1}]", url, ex.Message), false);
            }
        }

        public string GetBitacoraName(string jalmetroName)
        {
            // Fields are not zero-padded: day 5, month 3, 14:07:09.045 give jalmetroName +
            // "_5_3_<year>-14_7_9_45".
            string name = "_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + "-" + DateTime.Now.Hour + "_" + DateTime.Now.Minute + "_" + DateTime.Now.Second + "_" + DateTime.Now.Millisecond;
            return string.Format("{0}{1}", jalmetroName, name);
        }


        public string ToXml()
        {
            // Serializes this instance with a namespace argument of " " into UTF-8 in memory, then
            // rewinds the stream to read the text back.
            XmlSerializer s = new XmlSerializer(typeof(FirmaDocumento), " ");
            MemoryStream memoryStream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(memoryStream, System.Text.Encoding.UTF8);
            s.Serialize(streamWriter, this);
            memoryStream.Position = 0;
            StreamReader stream = new StreamReader(memoryStream);
            return stream.ReadToEnd();
        }
        public void ToFile(string ruta)
        {
            // Creates or overwrites the file at ruta with the XML text followed by a line break.
            using (StreamWriter writer = new StreamWriter(ruta))
            {
                writer.WriteLine(this.ToXml());
            }
        }

        public void RegistraCertificadoAutorizador(byte[] CertificadoFirmante)
        {
            // Adds the responsible certificate and every catalogue root to the machine-wide
            // AuthRoot store, which needs administrator rights to open for writing; nothing is
            // added when the responsible certificate is not found, and errors are only logged.
            try
            {
                byte[] certificadoResponsable = mAllCertificados.ByResponsable(CryptoUtils.Ocsp.GetResponsable(CertificadoFirmante));
                var store = new System.Security.Cryptography.X509Certificates.X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                if(certificadoResponsable !=null) 
                {
                    // The store takes X509Certificate2, so the raw bytes go through
                    // X509Certificate first.
                    System.Security.Cryptography.X509Certificates.X509Certificate x509 = new System.Security.Cryptography.X509Certificates.X509Certificate(certificadoResponsable);
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certicadoAAAgregar = new System.Security.Cryptography.X509Certificates.X509Certificate2(x509);
                    store.Add(certicadoAAAgregar);

                    List<Certificado> listCertificadorRoot = mAllCertificados.GetRoot();
                    if (listCertificadorRoot != null)
                    {
                        foreach (Certificado aux in listCertificadorRoot)
                        {
                            byte[] certificado = aux.ToByte();
                            // Catalogue entries whose ToByte gives null are skipped.
                            if (certificado != null)
                            {
                                System.Security.Cryptography.X509Certificates.X509Certificate x509Root = new System.Security.Cryptography.X509Certificates.X509Certificate(certificado);
                                System.Security.Cryptography.X509Certificates.X509Certificate2 certicadoRootAAgregar = new System.Security.Cryptography.X509Certificates.X509Certificate2(x509Root);
                                store.Add(certicadoRootAAgregar);
                            }
                        }
                    }
                }
                store.Close();
            }
            catch (Exception ex)
            {
                mBitacora.AddEvento(ex.Message, false);
            }
        }

        public void GetCertificadosRoot()
        {
            List<Certificado> respRoot = mAllCertificados.GetRoot();//Buscamos el root que esta dentro de la lista de certificados
        }

        /// <summary>
        /// Revisa que el servidor de time stamp que tiene cargado el certificado responda
        /// </summary>
        /// <param name="msg">Contenido del documento a firmar</param>
        /// <param name="nameFileTsa">Ruta donde se generara </param>
        public void BuildTsaFile(byte[] msg, string nameFileTsa)
        {
            // Servers are tried in list order, stopping at the first whose response is saved,
            // which becomes mUrlServerTsa; if none succeeds, mUrlServerTsa keeps its earlier
            // value, and a null list throws into the catch.
            bool isOk = false;
            try
            {
                foreach (CTsa aux in mListaServerTsa)
                {
                    isOk = BuildTsaFile(msg, aux.mUrl, nameFileTsa);
                    if (isOk)
                    {
                        mUrlServerTsa = aux.mUrl;
                        break;
                    }
                }
            }
            catch (Exception eInterno)
            {
                Error = true;
                OnError(eInterno);
            }

        }

        protected bool BuildTsaFile(byte[] msg, string urlTsa, string nameFileTsa)
        {

            bool isOk = false;
            try
            {
                // Builds an RFC 3161 request over the SHA-1 digest of the document with a nonce of
                // 100 and posts its encoding as application/timestamp-query.
                byte[] hashedMessage = SHA1.Create().ComputeHash(msg);
                TimeStampRequestGenerator reqGenerator = new TimeStampRequestGenerator();
                var nonce = BigInteger.ValueOf(100);
                TimeStampRequest tsReq = reqGenerator.Generate(Org.BouncyCastle.Tsp.TspAlgorithms.Sha1, hashedMessage, nonce);
                byte[] request = tsReq.GetEncoded();
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(urlTsa);
                httpReq.Method = "POST";
                httpReq.ContentType = "application/timestamp-query";
                httpReq.ContentLength = request.Length;
                Stream stream = httpReq.GetRequestStream();
                stream.Write(request, 0, request.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)httpReq.GetResponse();
                Stream str = new BufferedStream(response.GetResponseStream());
                TimeStampResponse resp = new TimeStampResponse(str);
                str.Close();
                // A status other than 0 (granted) is only logged; reading the token below throws
                // when the response carries none, and the catch then returns false.
                if (resp.Status != 0)
                {
                    mBitacora.AddEvento(string.Format("Error Estatus servicio TSA {0}", resp.Status), false);
                }
                // The token's generation time becomes mHoraTSA.
                mHoraTSA = resp.TimeStampToken.TimeStampInfo.GenTime;
                var issuer = ((X509CertStoreSelector)resp.TimeStampToken.SignerID).Issuer.ToString();
                int i = issuer.LastIndexOf("CN=");
                var respEncoded = resp.GetEncoded();
                if (respEncoded != null)
                {
                    // The whole encoded response is stored in nameFileTsa, overwriting it, and
                    // only then does the method report success.
                    using (FileStream respfile = new FileStream(nameFileTsa, FileMode.Create))
                    {
                        respfile.Write(respEncoded, 0, respEncoded.Length);
                        respfile.Dispose();
                    }
                    isOk = true;
                }//if (respEncoded != null)

            }//try
            catch (Exception ex)
            {
                // Any network, parsing or file failure sets Error, logs the address and returns
                // false, so the caller moves to the next server.
                isOk = false;
                Error = true;
                mBitacora.AddEvento(string.Format("Es posible que la url [{0}] no este disponible [{1}]", urlTsa, ex.Message), false);
            }
            return isOk;
        }

        public void LoadListaTsa()
        {
            // Replaces any previous list; a null result from BuildListTsa is kept and logged, and
            // an empty one is only logged.
            mListaServerTsa = new List<CTsa>();
            CTsa tsa = new CTsa();
            string sError = "La lista de servidores de estampado de tiempo esta vacia.";
            try
            {

                mListaServerTsa = tsa.BuildListTsa();
                if (mListaServerTsa == null)
                {
                    mBitacora.AddEvento(sError, false);
                    return;
                }
                if (!(mListaServerTsa.Count() > 0))
                {
                    mBitacora.AddEvento(sError, false);

                }

            }//try
            catch (Exception ex)
            {
                // When building the list throws, CTsa.Default supplies it; if that throws too, the
                // list stays the empty one created above.
                mBitacora.AddEvento(ex.Message, false);
                try
                {
                    mListaServerTsa = tsa.Default();
                }//try
                catch (Exception exio)
                {
                    mBitacora.AddEvento("Error al generar la lista default " + exio.Message, false);
                }
            }//catch
        }



    }
}
