/*
 * Request payload for VM creation; the CPU and RAM counts are nullable, so an omitted value can be
 * told apart from zero, while every string starts empty rather than null.
 */
namespace JalnoNia._Common.Dto;

public class CreateVMInputDto
{
	public string VMName { get; set; } = string.Empty;


	public string TemplatePassword { get; set; } = string.Empty;


	public string NewPassword { get; set; } = string.Empty;


	public int? CPUCores { get; set; }


	public int? RamSizeGB { get; set; }


	public string GPUInstanceId { get; set; } = string.Empty;


	public string GPULocationPath { get; set; } = string.Empty;
}
