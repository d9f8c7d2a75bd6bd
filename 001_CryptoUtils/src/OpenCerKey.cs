namespace CryptoUtils
{
    #region using

    using System;
    using Org.BouncyCastle.X509;

    #endregion using

    public class OpenCerKey
    {
        /// <summary>
        /// Vacio cuando el certificado esta dentro de sus fechas de vigencia; si no, el mensaje que
        /// dice que caduco o que aun no es vigente.
        /// </summary>
        public string CertificateData(byte[] certificado)
        {
            X509Certificate cert = new X509CertificateParser().ReadCertificate(certificado);
            DateTime hoy = DateTime.UtcNow;
            if (hoy > cert.NotAfter.ToUniversalTime())
                return string.Format("El certificado caducó el {0:G}", cert.NotAfter.ToLocalTime());
            if (hoy < cert.NotBefore.ToUniversalTime())
                return string.Format("El certificado aún no es vigente, lo será a partir del {0:G}", cert.NotBefore.ToLocalTime());
            return string.Empty;
        }
    }
}
