namespace JalnoNia.Web.Domain.Enums;

/// <summary>
/// No explicit numbers: CLASSIC_TOKEN is 0 and the default.
/// </summary>
public enum BusAuthMode
{
    CLASSIC_TOKEN,   // legacy — rig and PCA both present shared topic token
    ENROLLING,       // transient, during cert issuance handshake
    MTLS             // certificate-based — rig agents use their issued cert
}
