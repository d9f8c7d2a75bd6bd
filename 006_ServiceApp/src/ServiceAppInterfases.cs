/*
 * Declares seven interfaces with no members, so a class implementing any of them has nothing to
 * write.
 */
namespace ServiceAppInterfases
{
    public interface IDocsSign
    {
    }

    public interface IFirmaDocumento
    {
    }

    public interface IServiceCripto
    {
    }

    public interface IServiceCriptoWindows
    {
    }

    public interface IClienteJalmetro
    {
    }

    public interface IClienteZip
    {
    }

    public interface IClienteMultiple
    {
    }
}
