namespace JalnoNia.Web.Service.Commands;

public class CleanupStaleNetBirdGamersCommand : IRequest;
