using System.IO;
using System.Linq;
using Tools;
using Xunit;

namespace Security.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Any 16 bytes will do. The same array encrypts and decrypts.
        /// </summary>
        private static readonly byte[] Llave = { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0, 1, 2, 3, 4, 5, 6 };

        private static string CarpetaConArchivos()
        {
            string dir = Datos.CarpetaTemporal();
            File.WriteAllText(Path.Combine(dir, "a.pdf"), "pdf");
            File.WriteAllText(Path.Combine(dir, "a.res"), "res");
            return dir;
        }

        private static string[] Entradas(byte[] zip)
        {
            return Datos.Zip(zip).Keys.OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GeneraZipJalmetroEmpacaZipOJalmetroCifrado()
        {
            string dir = CarpetaConArchivos();
            // An empty string means success. Failures come back as text starting with "Error:
            // generaZip".
            Assert.Equal(string.Empty, new GeneraZip().GeneraZipJalmetro(dir, "salida.zip", null, false));
            Assert.Equal(new[] { "a.pdf", "a.res" }, Entradas(File.ReadAllBytes(Path.Combine(dir, "salida.zip"))));

            dir = CarpetaConArchivos();
            Assert.Equal(string.Empty, new GeneraZip().GeneraZipJalmetro(dir, "salida.jalmetro", Llave, true));
            // Encrypted mode must not leave a plain zip beside the .jalmetro file.
            Assert.False(File.Exists(Path.Combine(dir, "salida.zip")));
            byte[] zip = CifradoDesTests.Descifra(File.ReadAllText(Path.Combine(dir, "salida.jalmetro")), Llave);
            Assert.Equal(new[] { "a.pdf", "a.res" }, Entradas(zip));
        }

        [Fact]
        public void GeneraZipJalmetroSinCarpetaDaError()
        {
            Assert.StartsWith("Error: generaZip", new GeneraZip().GeneraZipJalmetro(Path.Combine(Datos.CarpetaTemporal(), "no"), "x.zip", null, false));
        }

        [Fact]
        public void BitacoraCuentaSoloLosEventosFatales()
        {
            var bitacora = new Bitacora();
            bitacora.AddEvento("fatal");
            bitacora.AddEvento("aviso", false);
            bitacora.AddEvento(new System.Exception("error", new System.Exception("interno")));

            // Three calls give four events, so one call adds two. Only the aviso passed with false
            // stays out of NumErrores, giving 3.
            Assert.Equal(4, bitacora.Eventos.Count);
            Assert.Equal(3, bitacora.NumErrores);
        }
    }
}
