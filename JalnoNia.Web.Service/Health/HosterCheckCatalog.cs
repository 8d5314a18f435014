namespace JalnoNia.Web.Service.Health;

/// <summary>
/// Every check the setup can run, as the hoster reads it.
/// </summary>
public sealed record HosterCheck(string Key, string Label, string Hint, bool HosterFixable);

/// <summary>
/// The complete list of what the setup checks. The hoster sees every one of them, including the ones
/// only we can fix: a full checklist builds trust, a list pruned to hoster-only items looks like the
/// system is supposed to have problems and hides ours. <see cref="HosterCheck.HosterFixable"/> only says whether
/// re-plugging a mouse will make the check pass, nothing else is implied.
/// </summary>
public static class HosterCheckCatalog
{
    /// <summary>
    /// There is no script behind this one: its answer is read from the check document under another
    /// name. Kept in this catalog so it is phrased the way the hoster reads the rest of them.
    /// </summary>
    public const string PhysicalDisplayAbsentKey = "PhysicalDisplayAbsent";

    /// <summary>
    /// The same hint goes on every check the hoster cannot fix, so they all read alike.
    /// </summary>
    private const string OurProblem = "Part of our setup did not finish. Contact support if it does not clear on its own.";

    /// <summary>
    /// Yours sets HosterFixable to true and takes its own hint. Ours always sets it to false and
    /// uses OurProblem.
    /// </summary>
    private static HosterCheck Yours(string key, string label, string hint)
        => new(key, label, hint, true);

    private static HosterCheck Ours(string key, string label)
        => new(key, label, OurProblem, false);

    /// <summary>
    /// Keys must stay unique ignoring case. A duplicate makes ToDictionary below throw while the
    /// class initialises, and then every member of this class fails. Most keys are script file
    /// names. PhysicalDisplayAbsentKey and the last two entries have no .ps1 suffix and are looked
    /// up as written, apart from case.
    /// </summary>
    public static readonly IReadOnlyList<HosterCheck> Checks =
    [
        // Checks the hoster can act on.
        Yours("MousePluggedIn.ps1", "Mouse connected", "Keep a mouse plugged in — without it players cannot control the machine."),
        Yours("EnoughFreeSpace.ps1", "Enough free disk space", "Free up space on the system drive so games can be installed and updated."),
        Yours("SecureBootEnabled.ps1", "Secure Boot enabled", "Turn Secure Boot on in the BIOS. Some anti-cheat systems refuse to run without it."),
        Yours("GpuDriverInstalled.ps1", "Graphics driver installed", "Install the latest driver for your graphics card."),
        Yours("NetbirdPeerConnected.ps1", "Connected to our network", "The machine cannot reach us. Check its internet connection and that it stays powered on."),
        Yours("NeverSleepSet.ps1", "Sleep disabled", "The machine must never go to sleep, otherwise players lose their session."),
        // No script behind this one, see PhysicalDisplayAbsentKey.
        Yours(PhysicalDisplayAbsentKey, "No monitor connected", "Unplug every monitor, dummy plug and capture device, and quit any remote desktop software that adds a virtual display. While one is there the machine is not offered to players, and a monitor connected during a session ends it so the player cannot be watched."),

        // Checks the hoster cannot act on, shown with nothing to do.
        Ours("UwfConfigured.ps1", "Write protection configured"),
        Ours("NetbirdInstalled.ps1", "Network client installed"),
        Ours("NetbirdUpdated.ps1", "Network client up to date"),
        Ours("SteamInstalled.ps1", "Steam installed"),
        Ours("SteamCmdInstalled.ps1", "Steam tools installed"),
        Ours("SteamConfigured.ps1", "Steam configured"),
        Ours("SteamSetToAutorun.ps1", "Steam starts automatically"),
        Ours("RockstarLauncherInstalled.ps1", "Rockstar launcher installed"),
        Ours("DirectXInstalled.ps1", "DirectX installed"),
        Ours("VCRedistInstalled.ps1", "Visual C++ runtime installed"),
        Ours("DotNet35Installed.ps1", ".NET 3.5 installed"),
        Ours("7zipInstalled.ps1", "Archiving tool installed"),
        Ours("PvddInstalled.ps1", "Display driver installed"),
        Ours("PvdaAcInstalled.ps1", "Audio driver installed"),
        Ours("VncInstalled.ps1", "Remote access installed"),
        Ours("GpoSet.ps1", "System policies applied"),
        Ours("OneDriveDisabled.ps1", "OneDrive disabled"),
        Ours("LockingDisabled.ps1", "Screen lock disabled"),
        Ours("UacDisabled.ps1", "User account control disabled"),
        Ours("ComputerNameSet.ps1", "Machine name registered"),
        Ours("TimeSyncSet.ps1", "Clock synchronised"),
        Ours("ServicesRunning.ps1", "Required services running"),
        Ours("ProcessesRunning.ps1", "Required processes running"),
        Ours("GamerAccountWorking.ps1", "Player account working"),
        Ours("TpmBusCertProvisioned", "Secure connection to QuabeTec"),
        Ours("WireguardFirewallRuleSet", "Network rules applied"),
    ];

    /// <summary>
    /// Keep this declared after Checks. Static initialisers run in source order, so moving it above
    /// Checks would read a null list and throw.
    /// </summary>
    private static readonly Dictionary<string, HosterCheck> ByKey =
        Checks.ToDictionary(c => c.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lookup ignores case. It returns null for an unknown key and throws on a null key.
    /// </summary>
    public static HosterCheck? Find(string key) => ByKey.GetValueOrDefault(key);
}
