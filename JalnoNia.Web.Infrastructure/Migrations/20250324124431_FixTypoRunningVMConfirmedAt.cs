/*
 * Renames one gaming_rigs column so its name matches the running_vm_confirmed_at mapping in the
 * model snapshot; Down restores the previous name.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class FixTypoRunningVMConfirmedAt : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming in place keeps the stored timestamps, where a drop and add would lose them.
            migrationBuilder.RenameColumn(
                name: "running_vm_confirmet_at",
                table: "gaming_rigs",
                newName: "running_vm_confirmed_at");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Exact inverse of Up, so a rollback leaves the table as it was.
            migrationBuilder.RenameColumn(
                name: "running_vm_confirmed_at",
                table: "gaming_rigs",
                newName: "running_vm_confirmet_at");
        }
    }
}
