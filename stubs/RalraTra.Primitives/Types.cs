// Stand-in for the maker's package RalraTra.Primitives, which no registry serves: the entity
// contracts that the base controllers test for, and the key/name-value envelope contents.
namespace RalraTra.Primitives.Types.Interfaces
{
    public interface IEntity
    {
        string Id { get; set; }
    }

    public interface IEntity<T>
    {
        T Id { get; set; }
    }

    public interface ISoftDeletable
    {
        bool IsDeleted { get; set; }
    }

    public interface IAuditable
    {
        string CreatedBy { get; set; }
        string UpdatedBy { get; set; }
    }

    public interface INamedEntity { }

    public interface INamedEntity<T> { }

    public interface IAppClient { }
}

namespace RalraTra.Primitives.Types.Models
{
    public class KeyValuePair<T>
    {
        public string Key { get; set; }
        public T Value { get; set; }
    }

    public class NameValuePair<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }
    }
}
