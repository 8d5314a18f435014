/*
 * EF Core migration that caps the nullable internal_note column of gaming_p_cs at 30 characters,
 * changing it from text to character varying(30), while Down turns it back into unbounded text.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace JalnoNia.Web.Infrastructure.Migrations;

/// <inheritdoc />
public partial class GamingPCInternalNoteMaxLength : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullability stays true on both sides, so only the type and length change, and any stored
        // note must fit within 30 characters for the conversion to succeed.
        migrationBuilder.AlterColumn<string>(
            name: "internal_note",
            table: "gaming_p_cs",
            type: "character varying(30)",
            maxLength: 30,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "text",
            oldNullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Widening back to text keeps every existing value, since each one already fits in 30
        // characters.
        migrationBuilder.AlterColumn<string>(
            name: "internal_note",
            table: "gaming_p_cs",
            type: "text",
            nullable: true,
            oldClrType: typeof(string),
            oldType: "character varying(30)",
            oldMaxLength: 30,
            oldNullable: true);
    }
}
