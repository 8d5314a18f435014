/*
 * Reverts a schema change in a PostgreSQL database by dropping seven tables and then removing the
 * enum types that belonged to them. Enum types are dropped only after the tables, because the
 * tables' columns may still use them.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GamerManagementEntity_DbMibration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped one at a time, so a table that another still references through a
            // foreign key must come after it, or PostgreSQL rejects the drop.
            migrationBuilder.DropTable(
                name: "credit_offers");

            migrationBuilder.DropTable(
                name: "credit_transactions");

            migrationBuilder.DropTable(
                name: "event_logs");

            migrationBuilder.DropTable(
                name: "gaming_sessions");

            migrationBuilder.DropTable(
                name: "gamers");

            migrationBuilder.DropTable(
                name: "gaming_rigs");

            migrationBuilder.DropTable(
                name: "gaming_p_cs");

            // The Npgsql provider compares the new enum annotations with the old ones and drops
            // each missing enum type. Here that drops five enum types and keeps only status.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED");
        }
    }
}
