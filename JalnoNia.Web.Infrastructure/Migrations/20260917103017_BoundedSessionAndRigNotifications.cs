/*
 * Rewires the row-change triggers on gaming_sessions and gaming_rigs. Up recreates each trigger so
 * notify_on_data_change receives its channel name followed by a list of column names. Down
 * recreates them with the channel name alone. Each trigger is dropped before it is created again,
 * because PostgreSQL rejects CREATE TRIGGER when that name already exists on the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class BoundedSessionAndRigNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This runs inside the migration transaction, so if the CREATE below fails, the drop
            // is rolled back and the table keeps its old trigger. DROP without IF EXISTS requires
            // the trigger to already exist.
            migrationBuilder.Sql(
                @"DROP TRIGGER on_sessions_data_change ON public.gaming_sessions;",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"
CREATE TRIGGER on_sessions_data_change
  AFTER INSERT OR DELETE OR UPDATE
  ON public.gaming_sessions
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_session_datachange', 'id', 'gamer_id', 'state');",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"DROP TRIGGER on_rig_data_change ON public.gaming_rigs;",
                suppressTransaction: false);

            // The arguments after the channel name are gaming_rigs column names, spelled as the
            // model maps them, such as allavia_benchmark_score.
            migrationBuilder.Sql(
                @"
CREATE TRIGGER on_rig_data_change
  AFTER INSERT OR DELETE OR UPDATE
  ON public.gaming_rigs
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_rig_datachange', 'id', 'gaming_pc_id', 'state', 'credit_price_per_hour', 'cpu_type', 'cpu_cores', 'gpu_type', 'memory_gb', 'allavia_benchmark_score');",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                @"DROP TRIGGER on_sessions_data_change ON public.gaming_sessions;",
                suppressTransaction: false);

            // Restores the single-argument form, so the channel name is the only argument the
            // trigger passes.
            migrationBuilder.Sql(
                @"
CREATE TRIGGER on_sessions_data_change
  AFTER INSERT OR DELETE OR UPDATE
  ON public.gaming_sessions
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_session_datachange');",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"DROP TRIGGER on_rig_data_change ON public.gaming_rigs;",
                suppressTransaction: false);

            migrationBuilder.Sql(
                @"
CREATE TRIGGER on_rig_data_change
  AFTER INSERT OR DELETE OR UPDATE
  ON public.gaming_rigs
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_rig_datachange');",
                suppressTransaction: false);
        }
    }
}
