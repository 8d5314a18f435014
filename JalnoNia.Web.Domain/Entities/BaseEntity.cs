/*
 * Base for entities with a string Id, generated at construction as a random 10-character Nanoid.
 */
using NanoidDotNet;

namespace JalnoNia.Web.Domain
{
    public abstract class BaseEntity
    {
        private const string Alphabet = "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public string Id { get; set; } = Nanoid.Generate(Alphabet, 10);
    }
}
