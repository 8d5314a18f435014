using System.ComponentModel.DataAnnotations;
using JalnoNia._Common;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Constants;
using MediatR;
using Microsoft.Extensions.Logging;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Dto;
using JalnoNia.User.Contract;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Represents command for opening the gaming session.
/// </summary>
public class OpenParsecLoginGamingSessionCommand : IRequest<GamingSession>
{
    /// <summary>
    /// Gets or sets the Parsec login email.
    /// </summary>
    [Required]
    public string ParsecEmail { get; set; }

    /// <summary>
    /// Gets or sets the Parsec login password.
    /// </summary>
    [Required]
    public string ParsecPassword { get; set; }
}
