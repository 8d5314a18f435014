/*
 * Request payload naming the VM to start; the name defaults to empty.
 */
namespace JalnoNia._Common.Dto;

public class StartVMInputDto
{
	public string VMName { get; set; } = string.Empty;
}
