/*
 * Exposes the shared DashboardData model under an API-side name, adding no members.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class DashboardDataDto: DashboardData
    {
    }
}
