/*
 * Contracts for recording an Exception, returning an int, and for log entry fields.
 */
using System;

namespace ToolsInterfases
{
    public interface IBitacora
    {
        int AddEvento(Exception error);
    }

    public interface ILog
    {
        int Id { get; set; }
        string Documento { get; set; }
        string Proceso { get; set; }
    }
}
