/*
 * Request with no data that asks MediatR for a gaming-rig state check.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class CheckStateGamingRigCommand : IRequest
{
}
