using System;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;

namespace OPC
{
    public enum Types
    {
        XPS,
        Office
    }

    public class DigitalSignature
    {
        public Package package;
        public XpsDocument xpsDocument;
        public Types DocumentType { get; private set; }

        public DigitalSignature(string path)
        {
            throw new NotImplementedException();
        }

        public void SetOfficeDocument(string plantilla)
        {
            throw new NotImplementedException();
        }

        public void SignDocument(X509Certificate2 certificado, string algoritmo)
        {
            throw new NotImplementedException();
        }
    }

    public class XpsDocument
    {
        public void Close()
        {
        }
    }
}
