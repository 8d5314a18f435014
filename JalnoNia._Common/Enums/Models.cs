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
    public enum GamingRigSort1
    {
        price,
        performence
    }
    public enum GamingRigSort2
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
