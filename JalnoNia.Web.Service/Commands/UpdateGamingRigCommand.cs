/*
 * Request data for editing a gaming rig's internal name, hourly credit price, benchmark score and,
 * optionally, its installed games. Id has a private setter and is assigned through SetGamingRigId
 * before sending.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Service.Events;
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateGamingRigCommand : IRequest<GamingRig>
    {
        public string Id { get; private set; }

        [Required]
        public string InternalName { get; set; }

        [Required]
        public int CreditPricePerHour { get; set; }

        [Required]
        public int ALLAVIABenchmarkScore { get; set; }

        /// <summary>
        /// Null leaves the rig's installed games unchanged in the handler.
        /// </summary>
        public string[] InstalledGames { get; set; }

        public void SetGamingRigId(string gamingRigId)
        {
            Id = gamingRigId;
        }
    }
}
