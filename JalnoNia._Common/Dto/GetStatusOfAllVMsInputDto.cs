/*
 * Request payload for querying the status of all VMs; it carries no fields.
 */
namespace JalnoNia._Common.Dto;

public class GetStatusOfAllVMsInputDto
{
}
