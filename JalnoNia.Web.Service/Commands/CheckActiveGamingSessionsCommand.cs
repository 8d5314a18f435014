using System.ComponentModel.DataAnnotations;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Represents command for check all active gaming sessions.
/// </summary>
public class CheckActiveGamingSessionsCommand : IRequest<Unit>
{
}
