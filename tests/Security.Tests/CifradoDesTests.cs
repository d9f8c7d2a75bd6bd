using System;
using System.Security.Cryptography;
using System.Text;
using CryptoUtils;
using Org.BouncyCastle.Utilities.Encoders;
using Xunit;

namespace Security.Tests
{
    public class CifradoDesTests
    {
        [Fact]
        public void EncryptSeDescifraConLaLlaveEnHexadecimal()
        {
            byte[] datos = Encoding.UTF8.GetBytes("contenido del zip");
            byte[] llave = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

            string cifrado = new CifradoDes().Encrypt(datos, llave);

            Assert.Equal(datos, Descifra(cifrado, llave));
        }

        /// <summary>
        /// La regla de la llave: los primeros 16 bytes del hexadecimal de la llave son la llave AES y el IV;
        /// dentro va el base64 de los datos.
        /// </summary>
        public static byte[] Descifra(string cifrado, byte[] llave)
        {
            var clave = new byte[16];
            byte[] hex = Hex.Encode(llave);
            Array.Copy(hex, clave, Math.Min(16, hex.Length));
            using (var aes = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = clave, IV = clave })
            {
                byte[] bytes = Convert.FromBase64String(cifrado);
                byte[] texto = aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
                return Convert.FromBase64String(Encoding.UTF8.GetString(texto));
            }
        }
    }
}
