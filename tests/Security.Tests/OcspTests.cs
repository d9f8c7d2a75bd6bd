using System;
using System.IO;
using CryptoUtils;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// OCSP contra el servidor simulado (stubs/entorno.sh).
    /// </summary>
    public class OcspTests
    {
        [Theory]
        [InlineData("valida", "Successful")]
        [InlineData("revocada", "Revoked")]
        public void ValidarDiceElEstadoDelCertificadoYEscribeElRes(string efirma, string estado)
        {
            // The trailing separator matters because Validar is given this as a prefix, and the
            // response is then read back at salida + "Ocsp.res".
            string salida = Datos.CarpetaTemporal() + Path.DirectorySeparatorChar;
            string algoritmo = null;
            DateTime horaOcsp = DateTime.MinValue, horaSistema = DateTime.MinValue;

            Assert.Equal(estado, new Ocsp().Validar("http://www.sat.gob.mx/ocsp", Datos.Cer(efirma), salida, ref algoritmo, 0, Datos.Ca(), ref horaOcsp, ref horaSistema));
            Assert.True(new FileInfo(salida + "Ocsp.res").Length > 0);
        }

        [Fact]
        public void VerificaInternetUsaElOcspHttpCuandoFallaElHttps()
        {
            var firma = new ServiceApp.FirmaDocumento(new Tools.Bitacora());

            // UrlOCSP is static and VerificaInternet sets it, so it is checked only after that
            // call returns.
            Assert.True(firma.VerificaInternet());
            Assert.Equal("http://www.sat.gob.mx/ocsp", ServiceApp.FirmaDocumento.UrlOCSP);
        }
    }
}
