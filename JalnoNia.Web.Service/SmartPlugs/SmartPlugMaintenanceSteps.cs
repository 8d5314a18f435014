using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// Prepares the maintenance steps that belong to the Smart Plugs. This reads the database
/// to find out whether a GamingPC's Smart Plug owes the maintenance its verification.
/// </summary>
public class SmartPlugMaintenanceSteps
{
  private readonly IUnitOfWork unitOfWork;
  private readonly ILogger<SmartPlugMaintenanceSteps> logger;

  public SmartPlugMaintenanceSteps(IUnitOfWork unitOfWork, ILogger<SmartPlugMaintenanceSteps> logger)
  {
    this.unitOfWork = unitOfWork;
    this.logger = logger;
  }

  /// <summary>
  /// The step parameters — at the moment only whether the Smart Plug owes the maintenance
  /// its verification.
  /// 
  /// A GamingPC without a Smart Plug gets the plain maintenance, with no parameters.
  /// </summary>
  public async Task<IReadOnlyDictionary<string, string>> GetParamsAsync(GamingPC gamingPC, CancellationToken cancellationToken)
  {
    try
    {
      var smartPlug = await unitOfWork.GetRepository<SmartPlugRepository>().FindPlugAsync(gamingPC.Id, cancellationToken);

      var isBeingChecked = smartPlug?.State is SmartPlugState.INITIALIZING or SmartPlugState.OFFLINE;

      return isBeingChecked
        ? new Dictionary<string, string> { ["SmartPlugVerify"] = "true" }
        : new Dictionary<string, string>();
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      // The Smart Plugs never keep the maintenance from going ahead —
      // then it goes ahead without them.
      logger.LogError(exception, "Preparing the smart plug steps of the maintenance of GamingPC {GamingPCId} failed; the maintenance goes without them.", gamingPC.Id);

      return new Dictionary<string, string>();
    }
  }
}
