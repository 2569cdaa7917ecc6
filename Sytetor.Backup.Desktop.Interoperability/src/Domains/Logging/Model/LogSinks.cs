/*
 * Flag set of log destinations with distinct bits, so Console|File is 3.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;

[Flags]
public enum LogSinks
{
    None = 0,
    Console = 1,
    File = 2,
    Http = 4
}
