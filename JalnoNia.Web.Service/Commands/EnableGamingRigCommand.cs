/*
 * Input for enabling a gaming rig: its internal name, hourly credit price and hardware figures,
 * each marked [Required] for DataAnnotations validation.
 */
using System.ComponentModel.DataAnnotations;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using JalnoNia._Bus;
using JalnoNia._Bus.Model;
using JalnoNia._Common.Exceptions;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

public class EnableGamingRigCommand : IRequest<GamingRig>
{
    /// <summary>
    /// Id has a private setter, so it is not filled in with the other fields but assigned
    /// afterwards through SetGamingRigId.
    /// </summary>
    public string? Id { get; private set; }

    [Required]
    public string? InternalName { get; set; }

    [Required]
    public int CreditPricePerHour { get; set; }

    [Required]
    public string? GpuType { get; set; }

    [Required]
    public string? CpuType { get; set; }

    [Required]
    public int MemoryGB { get; set; }

    [Required]
    public int CpuCores { get; set; }

    [Required]
    public int ALLAVIABenchmarkScore { get; set; }

    public void SetGamingRigId(string id) => Id = id;
}
