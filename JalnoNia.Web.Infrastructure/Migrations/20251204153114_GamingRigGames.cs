/*
 * Adds a link table that joins games to gaming rigs, one row per pairing with a creation time. Up
 * creates the table with its key and two cascading foreign keys, then adds an index on each
 * foreign-key column. The indexes come after the table because they refer to it. Down drops the
 * table, which in PostgreSQL also removes its constraints and indexes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GamingRigGames : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "gaming_rig_game",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    gaming_rig_id = table.Column<string>(type: "text", nullable: false),
                    game_id = table.Column<string>(type: "text", nullable: false),
                    created = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the text id alone, not the rig and game pair.
                    table.PrimaryKey("pk_gaming_rig_game", x => x.id);
                    // Deleting a game also deletes its link rows.
                    table.ForeignKey(
                        name: "fk_gaming_rig_game_games_game_id",
                        column: x => x.game_id,
                        principalTable: "games",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Rigs themselves cascade from gaming PCs, so deleting a PC also removes the
                    // link rows of its rigs.
                    table.ForeignKey(
                        name: "fk_gaming_rig_game_gaming_rigs_gaming_rig_id",
                        column: x => x.gaming_rig_id,
                        principalTable: "gaming_rigs",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign-key columns on its own, so lookups by game or by
            // rig rely on these two indexes.
            migrationBuilder.CreateIndex(
                name: "ix_gaming_rig_game_game_id",
                table: "gaming_rig_game",
                column: "game_id");

            migrationBuilder.CreateIndex(
                name: "ix_gaming_rig_game_gaming_rig_id",
                table: "gaming_rig_game",
                column: "gaming_rig_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "gaming_rig_game");
        }
    }
}
