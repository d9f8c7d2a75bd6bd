/*
 * Signs a document file at a path with a certificate opened from cer and password, through the OPC
 * DigitalSignature type. It first assembles a SignatureProperties XML fragment carrying three
 * SignatureTime values, then hands it over before signing. The open XPS document or package is
 * closed afterward, depending on the detected type.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using OPC;
using System.Text;

namespace Firmas
{
    public class WordSign
    {
        public void Firmar(byte[] cer, string path, string password,string algoritmo
            , string mHoraOCSP, DateTime mHoraSistema, DateTime mHoraFirma)
        {
            var certificado = new X509Certificate2(cer, password);
            //Comentario de la SignatureTime
            StringBuilder mComentario = new StringBuilder();
            // The "{0}" and "{1}" markers stay in the text as literals, because AppendLine does no
            // formatting.
            mComentario.AppendLine("<SignatureProperties xmlns=\"http://www.w3.org/2000/09/xmldsig#\">");
            mComentario.AppendLine("    <SignatureProperty Id=\"idOfficeV1Details\" Target=\"#{0}\"> ");
            mComentario.AppendLine("        <SignatureInfoV1 xmlns=\"http://schemas.microsoft.com/office/2006/digsig\"> ");
            mComentario.AppendLine("            <ManifestHashAlgorithm>{1}</ManifestHashAlgorithm> ");
            mComentario.AppendLine("        </SignatureInfoV1> ");
            //Hora de OCSP
            mComentario.AppendLine("        <SignatureTime xmlns=\"http://schemas.openxmlformats.org/package/2006/digital-signature\">");
            mComentario.AppendLine("            <Format>YYYY-MM-DDThh:mm:ss.sTZD</Format>");
            // mHoraOCSP is inserted verbatim, so the caller must already supply it in the stated
            // format and with XML-safe characters.
            mComentario.AppendLine("            <Value>" + mHoraOCSP + "</Value>");
            mComentario.AppendLine("        </SignatureTime> ");
            //Hora del Sistema
           mComentario.AppendLine("        <SignatureTime xmlns=\"http://schemas.openxmlformats.org/package/2006/digital-signature\">");
            mComentario.AppendLine("            <Format>YYYY-MM-DDThh:mm:ss.sTZD</Format>");
            // The "zzz" specifier writes the local UTC offset with a colon, for example "+01:00",
            // which matches the TZD part of the stated format.
            mComentario.AppendLine("            <Value>" +mHoraSistema.ToString("yyyy-MM-ddTHH:mm:sszzz")+ "</Value>");
            mComentario.AppendLine("        </SignatureTime> ");
            //Hora tiempo de firma 
            mComentario.AppendLine("        <SignatureTime xmlns=\"http://schemas.openxmlformats.org/package/2006/digital-signature\">");
            mComentario.AppendLine("            <Format>YYYY-MM-DDThh:mm:ss.sTZD</Format>");
            mComentario.AppendLine("            <Value>"+mHoraFirma.ToString("yyyy-MM-ddTHH:mm:sszzz")+"</Value>");
            mComentario.AppendLine("        </SignatureTime> ");
            mComentario.AppendLine("    </SignatureProperty> ");
            mComentario.AppendLine("</SignatureProperties> ");
            //Firma del documento
            var ds = new DigitalSignature(path);
            // The properties must be set before SignDocument so they are part of what gets signed.
            ds.SetOfficeDocument(mComentario.ToString());
            
            ds.SignDocument(certificado, algoritmo);
            
            // An XPS file is held in xpsDocument and other types in package, and only the one in
            // use is closed.
            if (ds.DocumentType.Equals(OPC.Types.XPS))
                ds.xpsDocument.Close();
            else
                ds.package.Close();
        }
    }
}
