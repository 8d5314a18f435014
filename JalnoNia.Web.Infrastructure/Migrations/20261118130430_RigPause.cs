/*
 * Reworks how a gaming PC records being paused or stuck. Up removes the INACTIVE and ERROR values
 * from gaming_pc_state, records a manager pause in a new paused_by_manager flag, and adds an agent
 * setup_restarts counter. It then recreates the two gaming_p_cs update triggers so that pause
 * changes are notified too. Down undoes each step and rebuilds the narrower triggers. In both
 * directions the triggers are dropped before any data changes and recreated last, and no statement
 * suppresses the migration's transaction.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class RigPause : Migration
    {
        private const string States = "'AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'INITIALIZING', 'SETUP_SESSION'";

        /// <summary>
        /// Builds the hoster trigger's SQL with the given pause condition spliced into WHEN. The
        /// trigger fires only for PCs that have a hoster_id and whose listing_state, listing_note
        /// or pause columns changed. IS DISTINCT FROM also counts a change from or to NULL.
        /// </summary>
        private static string HosterTrigger(string pauses) => $"""

            CREATE TRIGGER on_pc_hoster_data_change
              AFTER UPDATE
              ON public.gaming_p_cs
              FOR EACH ROW
              WHEN (NEW.hoster_id IS NOT NULL AND (
                   OLD.listing_state IS DISTINCT FROM NEW.listing_state
                OR OLD.listing_note IS DISTINCT FROM NEW.listing_note
                OR {pauses}))
              EXECUTE PROCEDURE public.notify_on_data_change('hoster_gaming_pc_datachange', 'id', 'hoster_id');
            """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SET LOCAL lasts only until the current transaction ends; while it holds, a statement
            // waiting more than 10 seconds for a lock fails instead of queuing. In the next block,
            // rows leave INACTIVE and ERROR before the column is cast, because the text cast fails
            // on any value the new enum lacks. For example, an INACTIVE PC becomes AVAILABLE with
            // paused_by_manager true. If some column still uses the old type, that type is renamed
            // rather than dropped.
            migrationBuilder.Sql("SET LOCAL lock_timeout = '10s';", suppressTransaction: false);

            // The triggers are dropped for the whole data migration, so nothing
            // is notified while it runs.
            migrationBuilder.Sql(
                """

                DROP TRIGGER on_pc_data_change ON public.gaming_p_cs;
                DROP TRIGGER on_pc_hoster_data_change ON public.gaming_p_cs;

                ALTER TABLE gaming_p_cs ADD COLUMN paused_by_manager boolean NOT NULL DEFAULT false;
                ALTER TABLE agents ADD COLUMN setup_restarts integer NOT NULL DEFAULT 0;

                UPDATE gaming_p_cs SET paused_by_manager = true, state = 'AVAILABLE' WHERE state = 'INACTIVE';
                UPDATE gaming_p_cs SET state = 'INITIALIZING' WHERE state = 'ERROR';

                ALTER TYPE public.gaming_pc_state RENAME TO gaming_pc_state_old;
                CREATE TYPE public.gaming_pc_state AS ENUM ('AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'INITIALIZING', 'SETUP_SESSION');
                ALTER TABLE gaming_p_cs ALTER COLUMN state TYPE public.gaming_pc_state USING state::text::public.gaming_pc_state;

                DO $$
                BEGIN
                  IF EXISTS (SELECT 1 FROM pg_attribute WHERE atttypid = 'public.gaming_pc_state_old'::regtype AND NOT attisdropped) THEN
                    ALTER TYPE public.gaming_pc_state_old RENAME TO gaming_pc_state_with_inactive;
                  ELSE
                    DROP TYPE public.gaming_pc_state_old;
                  END IF;
                END $$;
                """,
                suppressTransaction: false);

            // Passing a row comparison makes a change to any one of the three flags fire the
            // trigger. For example, paused_by_manager going from false to true while the other two
            // stay the same.
            migrationBuilder.Sql(HosterTrigger("""
                (OLD.paused_by_hoster, OLD.paused_by_manager, OLD.maintenance_hold)
                        IS DISTINCT FROM (NEW.paused_by_hoster, NEW.paused_by_manager, NEW.maintenance_hold)
                """), suppressTransaction: false);

            // The WHEN row decides whether the trigger fires, and the names after 'id' are what it
            // hands to notify_on_data_change. Both now also carry listing_state and the three
            // pause flags.
            migrationBuilder.Sql(
                """

                CREATE TRIGGER on_pc_data_change
                  AFTER UPDATE
                  ON public.gaming_p_cs
                  FOR EACH ROW
                  WHEN ((OLD.state, OLD.credit_price_per_hour, OLD.cpu_type, OLD.cpu_cores, OLD.gpu_type, OLD.memory_gb, OLD.is_deleted, OLD.listing_state, OLD.paused_by_hoster, OLD.paused_by_manager, OLD.maintenance_hold)
                        IS DISTINCT FROM (NEW.state, NEW.credit_price_per_hour, NEW.cpu_type, NEW.cpu_cores, NEW.gpu_type, NEW.memory_gb, NEW.is_deleted, NEW.listing_state, NEW.paused_by_hoster, NEW.paused_by_manager, NEW.maintenance_hold))
                  EXECUTE PROCEDURE public.notify_on_data_change('gaming_pc_datachange', 'id', 'state', 'credit_price_per_hour', 'cpu_type', 'cpu_cores', 'gpu_type', 'memory_gb', 'is_deleted', 'listing_state', 'paused_by_hoster', 'paused_by_manager', 'maintenance_hold');
                """,
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("SET LOCAL lock_timeout = '10s';", suppressTransaction: false);
            // The enum is widened before the updates because INACTIVE and ERROR cannot be stored
            // until the type has them. The columns are dropped only afterwards because the updates
            // read them. For example, an INITIALIZING PC whose agent has setup_restarts 5 becomes
            // ERROR, while one with 4 stays INITIALIZING.
            migrationBuilder.Sql(
                """

                DROP TRIGGER on_pc_data_change ON public.gaming_p_cs;
                DROP TRIGGER on_pc_hoster_data_change ON public.gaming_p_cs;

                ALTER TYPE public.gaming_pc_state RENAME TO gaming_pc_state_old;
                CREATE TYPE public.gaming_pc_state AS ENUM ('INACTIVE', 'AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'ERROR', 'INITIALIZING', 'SETUP_SESSION');
                ALTER TABLE gaming_p_cs ALTER COLUMN state TYPE public.gaming_pc_state USING state::text::public.gaming_pc_state;
                DROP TYPE public.gaming_pc_state_old;

                UPDATE gaming_p_cs SET state = 'INACTIVE' WHERE paused_by_manager;
                UPDATE gaming_p_cs pc SET state = 'ERROR' FROM agents a WHERE a.id = pc.id AND pc.state = 'INITIALIZING' AND a.setup_restarts >= 5;

                ALTER TABLE gaming_p_cs DROP COLUMN paused_by_manager;
                ALTER TABLE agents DROP COLUMN setup_restarts;
                """,
                suppressTransaction: false);

            // In this direction the hoster trigger watches only paused_by_hoster among the pause
            // columns.
            migrationBuilder.Sql(HosterTrigger("OLD.paused_by_hoster IS DISTINCT FROM NEW.paused_by_hoster"), suppressTransaction: false);

            // Without listing_state and the pause flags, this trigger ignores changes made only to
            // those columns.
            migrationBuilder.Sql(
                """

                CREATE TRIGGER on_pc_data_change
                  AFTER UPDATE
                  ON public.gaming_p_cs
                  FOR EACH ROW
                  WHEN ((OLD.state, OLD.credit_price_per_hour, OLD.cpu_type, OLD.cpu_cores, OLD.gpu_type, OLD.memory_gb, OLD.is_deleted)
                        IS DISTINCT FROM (NEW.state, NEW.credit_price_per_hour, NEW.cpu_type, NEW.cpu_cores, NEW.gpu_type, NEW.memory_gb, NEW.is_deleted))
                  EXECUTE PROCEDURE public.notify_on_data_change('gaming_pc_datachange', 'id', 'state', 'credit_price_per_hour', 'cpu_type', 'cpu_cores', 'gpu_type', 'memory_gb', 'is_deleted');
                """,
                suppressTransaction: false);
        }
    }
}
