/*
 * Adds a required boolean paused_by_hoster column to the gaming_p_cs table on upgrade and drops it
 * on rollback, with the designer file holding the resulting model snapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations;

[DbContext(typeof(TorrariaWebDbContext))]
[Migration("20260918120101_HosterPause")]
public partial class HosterPause : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The false default fills existing rows, so the NOT NULL column can be added to a
        // populated table.
        migrationBuilder.AddColumn<bool>(
            name: "paused_by_hoster",
            table: "gaming_p_cs",
            type: "boolean",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back loses every stored pause flag, and reapplying Up resets all rows to false.
        migrationBuilder.DropColumn(
            name: "paused_by_hoster",
            table: "gaming_p_cs");
    }
}
