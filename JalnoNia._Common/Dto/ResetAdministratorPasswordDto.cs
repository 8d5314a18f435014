/*
 * Request payload for changing a VM's administrator password from the current value to the new
 * one.
 */
namespace JalnoNia._Common.Dto;

public class ResetAdministratorPasswordInputDto
{
	public string VMName { get; set; } = string.Empty;


	public string CurrentPassword { get; set; } = string.Empty;


	public string NewPassword { get; set; } = string.Empty;
}
