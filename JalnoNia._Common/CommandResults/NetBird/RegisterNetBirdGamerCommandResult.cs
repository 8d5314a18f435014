/*
 * Result that carries a NetBird setup key, which stays null when none is set.
 */
namespace JalnoNia._Common.CommandResults.NetBird
{
    public class RegisterNetBirdGamerCommandResult
    {
        public string? SetupKey { get; set; }
    }
}
