/*
 * Links gamer rows to users rows by email. Up adds a required user_id column, copies gamers whose
 * email has no user into users, and fills user_id from the user with the same email. It then adds
 * a unique index and a cascading foreign key. Down removes the key, the index and the column, but
 * keeps the copied user rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    [DbContext(typeof(TorrariaWebDbContext))]
    [Migration("20250116142829_AddUserGamerRelation")]
    public partial class AddUserGamerRelation : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "user_id",
                table: "gamers",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Missing users are inserted first so that the following update can find a match by
            // email. Each copied user reuses the gamer's own id.
            migrationBuilder.Sql("INSERT INTO users (id, email, status) SELECT id, email, status FROM gamers WHERE email NOT IN (SELECT email FROM users);");
            migrationBuilder.Sql("UPDATE gamers SET user_id = users.id FROM users WHERE users.email = gamers.email;");

            // This runs after the update, so the empty-string defaults are already replaced. Two
            // gamers sharing an email would get the same user_id here.
            migrationBuilder.CreateIndex(
                name: "ix_gamers_user_id",
                table: "gamers",
                column: "user_id",
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "fk_gamers_users_user_id",
                table: "gamers",
                column: "user_id",
                principalTable: "users",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key depends on user_id, so it is dropped before the index and the
            // column.
            migrationBuilder.DropForeignKey(
                name: "fk_gamers_users_user_id",
                table: "gamers");

            migrationBuilder.DropIndex(
                name: "ix_gamers_user_id",
                table: "gamers");

            migrationBuilder.DropColumn(
                name: "user_id",
                table: "gamers");
        }
    }
}
