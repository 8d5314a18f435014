using JalnoNia._Common.Constants;
using JalnoNia.User.Contract;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Service.Events;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;
using JalnoNia._Common.Exceptions;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Represents command for open and termination of the gaming session.
/// </summary>
public class OpenTerminateGamingSessionCommand : IRequest<GamingSession>
{
    /// <summary>
    /// Gets or sets the rating of the gaming session.
    /// </summary>
    public int? Rating { get; set; }

    /// <summary>
    /// Gets or sets the description about gaming session.
    /// </summary>
    public string? RatingDescription { get; set; }
}
