namespace JalnoNia._Common.CommandResults
{
    /// <summary>
    /// VMCreated is 0, so an unset VMAction reads as created.
    /// </summary>
    public enum VMAction { VMCreated, VMDeleted };
}
