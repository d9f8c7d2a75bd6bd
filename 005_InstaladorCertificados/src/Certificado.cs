/*
 * Holds one certificate: its content as Base64 text in Valor, its file name, a responsible-party
 * name and a root flag; ToByte decodes Valor back to raw bytes.
 */
using System;
using Org.BouncyCastle.X509;

namespace InstaladorCertificados
{
    // Almacena la informacion de los certificados.
    public class Certificado
    {
        public bool IsRoot { get; set; }
        public string Responsable { get; set; }
        public string Valor { get; set; }
        public string Archivo { get; set; }

        public byte[] ToByte()
        {
            return Convert.FromBase64String(Valor);
        }
    }
}
