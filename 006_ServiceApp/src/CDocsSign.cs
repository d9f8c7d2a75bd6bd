/*
 * Plain data holder implementing IDocsSign. It carries a path, a name, raw byte content and two
 * flags, each exposed through a get/set property over its own private field with no validation.
 */
using ServiceAppInterfases;

namespace ServiceApp
{
    public class CDocsSign : IDocsSign
    {
        private string _ruta;
        private string _nombre;
        private byte[] _contenido;
        private bool _firmado;
        private bool _esMultiple;

        public string Ruta
        {
            get
            {
                return _ruta;
            }

            set
            {
                _ruta = value;
            }
        }

        public string Nombre
        {
            get
            {
                return _nombre;
            }

            set
            {
                _nombre = value;
            }
        }

        /// <summary>
        /// The getter and setter pass the array reference through, so a caller that changes the
        /// returned bytes changes this object's content too.
        /// </summary>
        public byte[] Contenido
        {
            get
            {
                return _contenido;
            }

            set
            {
                _contenido = value;
            }
        }

        public bool Firmado
        {
            get
            {
                return _firmado;
            }

            set
            {
                _firmado = value;
            }
        }

        public bool EsMultiple
        {
            get
            {
                return _esMultiple;
            }

            set
            {
                _esMultiple = value;
            }
        }
    }
}
