/*
 * Request payload for starting maintenance; Urgent defaults to false when it is omitted.
 */
namespace JalnoNia._Common.Dto;

public class StartMaintenanceInputDto
{
	public bool Urgent { get; set; }
}
