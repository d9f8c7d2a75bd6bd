/*
 * Describes one stored certificate: its base64 text in Valor, the file name it came from, the
 * normalized responsible name used for lookups, and a root flag.
 */
using System;

namespace ServiceApp
{
    public class Certificado
    {
        private bool _isRoot;

        public bool IsRoot
        {
            get { return _isRoot; }
            set { _isRoot = value; }
        }

        private string _responsable;

        public string Responsable
        {
            get { return _responsable; }
            set { _responsable = value; }
        }

        private string _valor;

        public string Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

        private string _archivo;

        public string Archivo
        {
            get { return _archivo; }
            set { _archivo = value; }
        }


        /// <summary>
        /// Decodes Valor from base64; a null Valor throws ArgumentNullException and malformed text
        /// throws FormatException.
        /// </summary>
        public byte[] ToByte()
        {
            return Convert.FromBase64String(Valor);
        }
    }
}
