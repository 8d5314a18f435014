/*
 * Request payload naming the VM to stop; Force defaults to false.
 */
namespace JalnoNia._Common.Dto;

public class StopVMInputDto
{
	public string VMName { get; set; } = string.Empty;


	public bool Force { get; set; }
}
