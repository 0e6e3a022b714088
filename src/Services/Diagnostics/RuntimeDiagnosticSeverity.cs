/*
 * Three levels, ordered from Information (0) up to Error (2).
 */
namespace ObneBex.Services.Diagnostics
{
    internal enum RuntimeDiagnosticSeverity
    {
        Information,
        Warning,
        Error
    }
}
