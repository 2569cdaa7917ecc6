/*
 * Empty base class; HeartBeatResponseInfo derives from it and adds all its fields.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;

public class ApiResponse
{
}
