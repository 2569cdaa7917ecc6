/*
 * Schema migration for the user profile and folder tables. Up adds a nullable integer
 * MusicFolderId and a text MusicPath to KnownUserProfile and a nullable text KnownFolderPath to
 * Folder, then indexes MusicFolderId and makes it a foreign key to Folder.Id. Down undoes those
 * steps in the opposite order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Sytetor.Backup.Desktop.DataAccess.Migrations;

/// <summary>
/// Adds what the models gained between the known user profile changes and the folder's
/// LastModifiedAt column: the Music known folder of a user profile and a folder's known-folder
/// path. All nullable, so existing rows need no backfill.
/// </summary>
public partial class KnownFolderMusicColumnsAdded : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The ColumnOrder annotations give each new column's position in the model, so MusicPath
        // (13) comes before MusicFolderId (14).
        migrationBuilder.AddColumn<long>(
            name: "MusicFolderId",
            table: "KnownUserProfile",
            type: "INTEGER",
            nullable: true)
            .Annotation("Relational:ColumnOrder", 14);

        migrationBuilder.AddColumn<string>(
            name: "MusicPath",
            table: "KnownUserProfile",
            type: "TEXT",
            nullable: true)
            .Annotation("Relational:ColumnOrder", 13);

        migrationBuilder.AddColumn<string>(
            name: "KnownFolderPath",
            table: "Folder",
            type: "TEXT",
            nullable: true)
            .Annotation("Relational:ColumnOrder", 19);

        // The index and the foreign key both use the column added above, so they must follow it.
        migrationBuilder.CreateIndex(
            name: "IX_KnownUserProfile_MusicFolderId",
            table: "KnownUserProfile",
            column: "MusicFolderId");

        migrationBuilder.AddForeignKey(
            name: "FK_KnownUserProfile_Folder_MusicFolderId",
            table: "KnownUserProfile",
            column: "MusicFolderId",
            principalTable: "Folder",
            principalColumn: "Id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint is dropped first and the index next, because both depend on
        // MusicFolderId, which is removed only after them.
        migrationBuilder.DropForeignKey(
            name: "FK_KnownUserProfile_Folder_MusicFolderId",
            table: "KnownUserProfile");

        migrationBuilder.DropIndex(
            name: "IX_KnownUserProfile_MusicFolderId",
            table: "KnownUserProfile");

        migrationBuilder.DropColumn(
            name: "MusicFolderId",
            table: "KnownUserProfile");

        migrationBuilder.DropColumn(
            name: "MusicPath",
            table: "KnownUserProfile");

        migrationBuilder.DropColumn(
            name: "KnownFolderPath",
            table: "Folder");
    }
}
