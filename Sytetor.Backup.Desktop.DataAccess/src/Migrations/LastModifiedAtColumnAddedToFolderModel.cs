/*
 * Adds a nullable LastModifiedAt text column to the Folder table on upgrade and removes it on
 * rollback, so Up and Down must stay exact mirrors for the migration to revert cleanly.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Sytetor.Backup.Desktop.DataAccess.Migrations;

/// <inheritdoc />
public partial class LastModifiedAtColumnAddedToFolderModel : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing Folder rows are left without a value and need no default; order 21
        // matches the target model's column order.
        migrationBuilder.AddColumn<DateTime>(
            name: "LastModifiedAt",
            table: "Folder",
            type: "TEXT",
            nullable: true)
            .Annotation("Relational:ColumnOrder", 21);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every value stored in it.
        migrationBuilder.DropColumn(
            name: "LastModifiedAt",
            table: "Folder");
    }
}
