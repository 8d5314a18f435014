/*
 * Sort-field choices for lists of gamers, gaming PCs, rig offers, rigs, hosters and gaming
 * sessions. Each enum names the fields its own list can be ordered by.
 */
namespace JalnoNia._Common.Enums
{
    public enum GamerSort
    {
        email,
        lastUpdate
    }
    public enum GamingPCSort
    {
        lastUpdate,
        internalName
    }
    public enum GamingRigOfferSort
    {
        price,
        performence
    }
    public enum GamingRigSort
    {
        internalName,
        lastUpdate
    }
    public enum HosterSort
    {
        email,
        lastUpdate,
        credit
    }
    public enum GamingSessionSort
    {
        created,
        lastUpdate,
        paidMinutes,
        creditSpent
    }
}
