using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Npgsql;

namespace JalnoNia.Web.Service.Commands;

public class UpdateHosterNicknameCommandHandler : IRequestHandler<UpdateHosterNicknameCommand, Hoster>
{
    // The unique index enforces the rule itself, so there's no window for two hosters to end up
    // with the same nickname.
    private const string NicknameIndexName = "ix_hosters_nickname_lower";

    public UpdateHosterNicknameCommandHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    private IUnitOfWork _unitOfWork { get; set; }
    private HosterRepository hosterRepository => _unitOfWork.GetRepository<HosterRepository>();

    public async Task<Hoster> Handle(UpdateHosterNicknameCommand request, CancellationToken cancellationToken)
    {
        // Null or whitespace-only input clears the nickname and skips every check; trimming first
        // means "  ab  " counts as length 2.
        string? nickname = string.IsNullOrWhiteSpace(request.Nickname) ? null : request.Nickname.Trim();

        if (nickname is not null)
        {
            // Both bounds are inclusive: 2 and 40 characters are accepted.
            if (nickname.Length is < 2 or > 40)
                throw new InvalidHosterNicknameException(2, 40);
            if (IsReserved(nickname))
                throw new HosterNicknameReservedException();
            if (await hosterRepository.IsNicknameTakenAsync(nickname, request.Id, cancellationToken))
                throw new HosterNicknameTakenException();
        }

        // The hoster is loaded only after validation, so nickname errors take precedence over
        // not-found.
        Hoster hoster = await hosterRepository.FindAsync(request.Id, false, cancellationToken)
            ?? throw new HosterNotFoundException();
        hoster.Nickname = nickname;
        hoster.LastUpdate = DateTime.UtcNow;

        // Only a unique violation (SQLSTATE 23505) on the nickname index is mapped; any other
        // failure propagates unchanged.
        try
        {
            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                hosterRepository.Update(hoster, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return hoster;
            }, cancellationToken);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
        when (ex.InnerException is PostgresException { SqlState: "23505" } pg && pg.ConstraintName == NicknameIndexName)
        {
            // Lost the race to another hoster: this surfaces as the same "taken" error as the pre-check above.
            throw new HosterNicknameTakenException();
        }
    }

    /// <summary>
    /// A lowercase letters-and-digits rendering of the nickname that matches or embeds a reserved name.
    /// </summary>
    private static bool IsReserved(string nickname)
    {
        // "M.O.G" normalizes to "mog" and is rejected, but "mogger" passes since that name must
        // match exactly; "El-Nerel 7" becomes "elnerel7" and is rejected.
        string normalized = new string(nickname.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized == "mog"
            || normalized.Contains("elnerel")
            || normalized.Contains("quabetec");
    }
}
