/*
 * Creates three PostgreSQL row triggers on gaming_p_cs and requests that call the existing
 * notify_on_data_change function, and Down drops them again. Each trigger passes a channel name
 * followed by column names as trigger arguments, and suppressTransaction: false keeps each
 * statement inside the migration's transaction.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <summary>
    /// Live hoster notifications over pg_notify.
    ///
    /// on_pc_hoster_data_change
    ///   Fires on gaming_p_cs rows that belong to a hoster, and only when one of
    ///   state, agent_online, listing_state, listing_note, paused_by_hoster or
    ///   status changes.
    ///
    /// on_request_insert / on_request_state_change
    ///   Fire for every new row in requests, and on updates only when the
    ///   request's state changes.
    /// </summary>
    public partial class HosterRealtimeNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IS DISTINCT FROM treats NULL as a comparable value, so a change from NULL to a value
            // (or back) still fires, where <> would yield NULL and skip it. Because NEW.hoster_id
            // is tested, an update that clears hoster_id does not fire.
            migrationBuilder.Sql("""

                CREATE TRIGGER on_pc_hoster_data_change
                  AFTER UPDATE
                  ON public.gaming_p_cs
                  FOR EACH ROW
                  WHEN (NEW.hoster_id IS NOT NULL AND (
                       OLD.state IS DISTINCT FROM NEW.state
                    OR OLD.agent_online IS DISTINCT FROM NEW.agent_online
                    OR OLD.listing_state IS DISTINCT FROM NEW.listing_state
                    OR OLD.listing_note IS DISTINCT FROM NEW.listing_note
                    OR OLD.paused_by_hoster IS DISTINCT FROM NEW.paused_by_hoster
                    OR OLD.status IS DISTINCT FROM NEW.status))
                  EXECUTE PROCEDURE public.notify_on_data_change('hoster_gaming_pc_datachange', 'id', 'hoster_id');
                """, suppressTransaction: false);

            // Passes exactly the same arguments as on_request_state_change, so inserts and state
            // changes reach the function on one channel with the same column list.
            migrationBuilder.Sql("""

                CREATE TRIGGER on_request_insert
                  AFTER INSERT
                  ON public.requests
                  FOR EACH ROW
                  EXECUTE PROCEDURE public.notify_on_data_change('agent_request_datachange', 'id', 'agent_id', 'type', 'state');
                """, suppressTransaction: false);

            // Updates that leave state unchanged, such as edits to other columns, fire nothing.
            migrationBuilder.Sql("""

                CREATE TRIGGER on_request_state_change
                  AFTER UPDATE
                  ON public.requests
                  FOR EACH ROW
                  WHEN (OLD.state IS DISTINCT FROM NEW.state)
                  EXECUTE PROCEDURE public.notify_on_data_change('agent_request_datachange', 'id', 'agent_id', 'type', 'state');
                """, suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in reverse order of creation and have no IF EXISTS, so Down fails if any
            // trigger is already gone. The notify_on_data_change function stays, since Up did not
            // create it.
            migrationBuilder.Sql("DROP TRIGGER on_request_state_change ON public.requests;", suppressTransaction: false);
            migrationBuilder.Sql("DROP TRIGGER on_request_insert ON public.requests;", suppressTransaction: false);
            migrationBuilder.Sql("DROP TRIGGER on_pc_hoster_data_change ON public.gaming_p_cs;", suppressTransaction: false);
        }
    }
}
