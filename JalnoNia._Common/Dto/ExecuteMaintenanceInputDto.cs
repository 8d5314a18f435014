/*
 * Maintenance-run input carrying an array of CreateVMInputDto entries; the array has no
 * initializer, so it stays null until assigned.
 */
namespace JalnoNia._Common.Dto
{
    public class ExecuteMaintenanceInputDto
    {
        public CreateVMInputDto[] VMsToReset { get; set; }
    }
}
