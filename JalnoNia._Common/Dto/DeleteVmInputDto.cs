namespace JalnoNia._Common.Dto;

/// <summary>
/// Request payload naming the VM to delete; the name defaults to empty.
/// </summary>
public class DeleteVMInputDto
{
	public string VMName { get; set; } = string.Empty;
}
