/*
 * Holds one message as an integer type code plus its text, both freely settable with no
 * validation.
 */
namespace ServiceApp
{
    public class CMensajes
    {
        private int _mTipo;
        private string _mMensaje;


        public int mTipo
        {
            get { return _mTipo; }
            set { _mTipo = value; }
        }

        public string mMensaje
        {
            get { return _mMensaje; }
            set { _mMensaje = value; }
        }
    }
}
