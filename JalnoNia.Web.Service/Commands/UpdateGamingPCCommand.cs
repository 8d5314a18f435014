/*
 * Carries an edit to a machine's internal name and note; Id has a private setter, so from outside
 * it is set only through SetGamingPCId.
 */
using JalnoNia.Web.Domain;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class UpdateGamingPCCommand : IRequest<GamingPC>
{
    public string Id { get; private set; }
    public string InternalName { get; set; }

    [System.ComponentModel.DataAnnotations.MaxLength(30)]
    public string InternalNote { get; set; }

    public void SetGamingPCId(string gamingPCId)
    {
        Id = gamingPCId;
    }
}
