/*
 * Declares a callback type that receives a single message string.
 */
namespace FirmaDocumento
{
    public delegate void InformaDescargaCertificado(string message);
}
