/*
 * Request to change a hoster's nickname, answered with a Hoster. Nickname has a public setter,
 * while Id can only be set after construction through SetHosterId.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Commands;

using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;

public class UpdateHosterNicknameCommand : IRequest<Hoster>
{
    public string Id { get; private set; }

    public string Nickname { get; set; }

    public void SetHosterId(string id)
    {
        Id = id;
    }
}
