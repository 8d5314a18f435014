/*
 * Request payload naming a VM to reset, together with its template password.
 */
namespace JalnoNia._Common.Dto;

public class ResetVMInputDto
{
	public string VMName { get; set; } = string.Empty;


	public string TemplatePassword { get; set; } = string.Empty;
}
