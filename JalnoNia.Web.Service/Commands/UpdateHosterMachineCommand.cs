/*
 * Carries input for a hoster machine update: a required non-empty note, installed games, and an
 * optional hourly credit price from 1 to 100000. Id is set separately through SetGamingPCId.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using System;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateHosterMachineCommand : IRequest<GamingPC>
    {
        public string Id { get; private set; }

        [Required(AllowEmptyStrings = false)]
        public string InternalNote { get; set; }
        public string[] InstalledGames { get; set; }

        [Range(1, 100000)]
        public int? CreditPricePerHour { get; set; }

        public void SetGamingPCId(string id)
        {
            Id = id;
        }
    }
}
