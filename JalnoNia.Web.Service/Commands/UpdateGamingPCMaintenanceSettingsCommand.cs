/*
 * Updates a gaming PC's maintenance settings: default gamer and VNC passwords, the Steam update
 * switch and the page file size. The command's Id is set separately through SetGamingPCId. Before
 * the PC is loaded, the handler checks both passwords and the page file size. It then compares
 * each setting with the stored value and collects a text for each difference. If nothing differs,
 * the loaded PC is returned without saving. Otherwise it stamps LastUpdate and, in one
 * transaction, updates the PC, adds an INFO event log listing the changes and saves.
 */
using JalnoNia._Common;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateGamingPCMaintenanceSettingsCommand : IRequest<GamingPC>
    {
        /// <summary>
        /// Has a private setter, so callers fill it only through SetGamingPCId.
        /// </summary>
        public string Id { get; private set; } = null!;

        [Required]
        public string DefaultGamerPassword { get; set; } = null!;

        [Required]
        public string DefaultVncPassword { get; set; } = null!;

        public bool SteamUpdateEnabled { get; set; }

        /// <summary>
        /// The handler reads null as leaving the page file to Windows, 0 as removing it, and any
        /// other value as a size in MB checked by PageFileSize.IsValid.
        /// </summary>
        public int? PageFileSizeMb { get; set; }

        public void SetGamingPCId(string id)
        {
            Id = id;
        }
    }

    public class UpdateGamingPCMaintenanceSettingsCommandHandler : IRequestHandler<UpdateGamingPCMaintenanceSettingsCommand, GamingPC>
    {
        private CurrentUser _currentUser;
        private IUnitOfWork _unitOfWork;

        public UpdateGamingPCMaintenanceSettingsCommandHandler(
            CurrentUser user,
            IUnitOfWork unitOfWork
        )
        {
            _currentUser = user;
            _unitOfWork = unitOfWork;
        }

        private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();

        public async Task<GamingPC> Handle(UpdateGamingPCMaintenanceSettingsCommand request, CancellationToken cancellationToken)
        {
            // Both checks run before any database access, so a bad password fails without loading
            // the PC.
            Validate(request.DefaultGamerPassword, nameof(UpdateGamingPCMaintenanceSettingsCommand.DefaultGamerPassword));
            Validate(request.DefaultVncPassword, nameof(UpdateGamingPCMaintenanceSettingsCommand.DefaultVncPassword));

            // A null size skips the range check; only a supplied value must pass
            // PageFileSize.IsValid.
            if (request.PageFileSizeMb.HasValue && !PageFileSize.IsValid(request.PageFileSizeMb.Value))
            {
                throw new InvalidPageFileSizeException(request.PageFileSizeMb.Value);
            }

            var gamingPC = await gamingPcRepository.FindAsync(request.Id, false, cancellationToken)
                           ?? throw new GamingPCNotFoundException();

            // Each entry describes one changed setting. The list decides whether anything is saved
            // and also becomes the event log description.
            var changes = new List<string>();

            if (gamingPC.DefaultGamerPassword != request.DefaultGamerPassword)
            {
                gamingPC.DefaultGamerPassword = request.DefaultGamerPassword;
                changes.Add("Gamer password changed");
            }

            if (gamingPC.DefaultVncPassword != request.DefaultVncPassword)
            {
                gamingPC.DefaultVncPassword = request.DefaultVncPassword;
                changes.Add("VNC password changed");
            }

            if (gamingPC.SteamUpdateEnabled != request.SteamUpdateEnabled)
            {
                gamingPC.SteamUpdateEnabled = request.SteamUpdateEnabled;
                changes.Add(request.SteamUpdateEnabled ? "Steam update enabled" : "Steam update disabled");
            }

            // Compared as nullable ints, so changing null to 0 counts as a change and is logged as
            // "Page file removed".
            if (gamingPC.PageFileSizeMb != request.PageFileSizeMb)
            {
                gamingPC.PageFileSizeMb = request.PageFileSizeMb;
                changes.Add(request.PageFileSizeMb switch
                {
                    null => "Page file left to Windows",
                    0 => "Page file removed",
                    var size => $"Page file set to {size} MB"
                });
            }

            // Nothing differs, so nothing is saved, LastUpdate keeps its old value and no event
            // log is written.
            if (changes.Count == 0)
            {
                return gamingPC;
            }

            gamingPC.LastUpdate = DateTime.UtcNow;

            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                gamingPcRepository.Update(gamingPC, cancellationToken);

                // For example, if the gamer password changed and Steam update was switched on, the
                // description reads "Maintenance settings: Gamer password changed, Steam update
                // enabled. Applies at the next maintenance." Password values are never written to
                // the log.
                await gamingPcRepository.AddEventLogAsync(new EventLog()
                {
                    Severity = EventLogSeverity.INFO,
                    GamingPCId = gamingPC.Id,
                    Description = $"Maintenance settings: {string.Join(", ", changes)}. Applies at the next maintenance.",
                    ManagerFullName = _currentUser.Name,
                    Created = DateTime.UtcNow
                }, cancellationToken);

                await _unitOfWork.SaveChangesAsync(cancellationToken);

                return gamingPC;
            }, cancellationToken);
        }

        /// <summary>
        /// Throws InvalidBaselinePasswordException with the field name when the password is null,
        /// empty, whitespace-only or contains a double quote. For example, "ab\"c" fails but "abc"
        /// passes.
        /// </summary>
        private static void Validate(string password, string field)
        {
            if (string.IsNullOrWhiteSpace(password) || password.Contains('"'))
            {
                throw new InvalidBaselinePasswordException(field);
            }
        }
    }
}
