using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;

namespace Sytetor.Backup.Desktop.DataAccess.Migrations
{
    [DbContext(typeof(DefaultDbContext))]
    [Migration("20210817103029_initialMigration")]
    public partial class initialMigration : Migration
    {
    }
}
