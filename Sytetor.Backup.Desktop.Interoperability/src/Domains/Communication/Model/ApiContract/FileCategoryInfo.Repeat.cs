/*
 * Declares a type with no members, so it carries no data.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileCategoryInfo
    {
  
    }
}
