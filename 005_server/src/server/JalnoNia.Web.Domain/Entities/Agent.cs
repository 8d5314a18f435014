namespace JalnoNia.Web.Domain
{
    public class Agent : BaseEntity
    {
        public string? UserEmail { get; set; }
        public string? Name { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
