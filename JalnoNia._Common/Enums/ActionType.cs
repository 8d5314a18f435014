/*
 * Kinds of data change: insert, update or delete.
 */
namespace JalnoNia._Common.Enums
{
    public enum ActionType
    {
        INSERT,
        UPDATE,
        DELETE
    }
}
